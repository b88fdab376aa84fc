using System.Diagnostics;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace v2rayN.Desktop.Common;

/// <summary>A picture of the whole screen, for finding a QR code on it.</summary>
public static class QRCodeAvaloniaUtils
{
    /// <summary>
    /// The screen as PNG: GDI on Windows, the X server's root window on Linux, the system's
    /// screencapture tool on macOS. Null (logged) where the platform gives no picture.
    /// </summary>
    public static byte[]? CaptureScreen()
    {
        try
        {
            var png = OperatingSystem.IsWindows() ? CaptureWindows()
                : OperatingSystem.IsLinux() ? CaptureX11()
                : OperatingSystem.IsMacOS() ? CaptureMac()
                : null;
            if (png == null)
            {
                Logging.SaveLog("CaptureScreen: no screen picture on this platform");
            }
            return png;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CaptureScreen", ex);
            return null;
        }
    }

    private static byte[] Png(byte[] bgra, int width, int height, int rowBytes)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var image = SKImage.FromPixelCopy(info, bgra, rowBytes);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static byte[]? CaptureWindows()
    {
        // The virtual screen spans every monitor.
        int x = GetSystemMetrics(76), y = GetSystemMetrics(77), w = GetSystemMetrics(78), h = GetSystemMetrics(79);
        var screen = GetDC(IntPtr.Zero);
        var dc = CreateCompatibleDC(screen);
        var bmp = CreateCompatibleBitmap(screen, w, h);
        try
        {
            SelectObject(dc, bmp);
            BitBlt(dc, 0, 0, w, h, screen, x, y, 0x00CC0020);
            // A negative height asks for the rows top-down; 32 bits per pixel are BGRA.
            var header = new BitmapInfo { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
            var pixels = new byte[w * h * 4];
            return GetDIBits(dc, bmp, 0, (uint)h, pixels, ref header, 0) == 0 ? null : Png(pixels, w, h, w * 4);
        }
        finally
        {
            DeleteObject(bmp);
            DeleteDC(dc);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private static byte[]? CaptureX11()
    {
        var display = XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            var screen = XDefaultScreen(display);
            int w = XDisplayWidth(display, screen), h = XDisplayHeight(display, screen);
            var image = XGetImage(display, XDefaultRootWindow(display), 0, 0, (uint)w, (uint)h, ~0UL, 2);
            if (image == IntPtr.Zero)
            {
                return null;
            }
            // XImage: data at 16, bytes_per_line at 44, bits_per_pixel at 48 (64-bit layout).
            var data = Marshal.ReadIntPtr(image, 16);
            var rowBytes = Marshal.ReadInt32(image, 44);
            var bits = Marshal.ReadInt32(image, 48);
            try
            {
                if (bits != 32)
                {
                    return null;
                }
                var pixels = new byte[rowBytes * h];
                Marshal.Copy(data, pixels, 0, pixels.Length);
                return Png(pixels, w, h, rowBytes);
            }
            finally
            {
                // What XDestroyImage does for an image of XGetImage.
                XFree(data);
                XFree(image);
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static byte[]? CaptureMac()
    {
        var file = Path.Combine(Path.GetTempPath(), $"yak-screen-{Environment.ProcessId}.png");
        try
        {
            using var proc = Process.Start("screencapture", $"-x -t png \"{file}\"");
            proc.WaitForExit(10000);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        finally
        {
            File.Delete(file);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
        public uint Colors;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bmp, uint start, uint lines, byte[] bits, ref BitmapInfo info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XDefaultScreen(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport("libX11.so.6")] private static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint w, uint h, ulong planes, int format);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
}
