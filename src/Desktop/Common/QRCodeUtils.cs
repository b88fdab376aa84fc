using QRCoder;
using SkiaSharp;
using ZXing;

namespace v2rayN.Desktop.Common;

/// <summary>QR codes: a PNG of a text, and the text of a QR code found in a picture.</summary>
public static class QRCodeUtils
{
    /// <summary>A PNG picture of the QR code of <paramref name="text"/>; null when it cannot be made.</summary>
    public static byte[]? GenQRCode(string text)
    {
        try
        {
            using var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(10);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("QRCodeUtils.GenQRCode", ex);
            return null;
        }
    }

    /// <summary>The text of the first QR code in a picture (PNG, JPEG, ...); null when there is none.</summary>
    public static string? ParseBarcode(byte[] image)
    {
        // The picture is decoded with Skia (Avalonia's renderer) into BGRA pixels, which the
        // reader turns into luminance itself; no System.Drawing is needed.
        using var decoded = SKBitmap.Decode(image);
        if (decoded == null)
        {
            return null;
        }
        using var bgra = decoded.Copy(SKColorType.Bgra8888);
        var reader = new BarcodeReaderGeneric
        {
            Options = { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] },
        };
        return reader.Decode(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32)?.Text;
    }
}
