/*
 * Fills one fixed vector path into a 36x36 bitmap at 144 DPI, coloured by a state string, and
 * returns it as PNG bytes. Unknown states fall back to black.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Renders the tray glyph as a 36x36 PNG, tinted by the connection state.
/// </summary>
internal static class GalvimexTrayIcon
{
	private const string TPath = "F0 M152,163.5 L360,163.5 L338,216.5 L285,216.5 L256,353 L227,216.5 L174,216.5 Z";

	public static byte[] RenderPng(string state)
	{
		var paint = state switch
		{
			"on" => Color.FromRgb(16, 185, 129), // emerald #10B981
			"busy" => Color.FromRgb(255, 154, 69), // orange   #FF9A45
			"warn" => Color.FromRgb(255, 122, 69), // amber    #FF7A45
			_ => Colors.Black,
		};

		using var target = new RenderTargetBitmap(new PixelSize(36, 36), new Vector(144, 144));
		using (var ctx = target.CreateDrawingContext())
		{
			// The transforms apply left to right. The first moves the path's corner (152,163.5) to
			// the origin, the second scales the path into the 36-pixel square, and the third
			// shifts it by (1.5, 2.15) pixels.
			var matrix = Matrix.CreateTranslation(-152, -163.5)
				* Matrix.CreateScale(36.0 / 499.2, 36.0 / 499.2)
				* Matrix.CreateTranslation(1.5, 2.15);
			using (ctx.PushTransform(matrix))
			{
				var brush = new SolidColorBrush(paint);
				ctx.DrawGeometry(brush, null, StreamGeometry.Parse(TPath));
			}
		}

		// This runs after the drawing context's using block has ended, so drawing is finished
		// before the bitmap is encoded.
		using var stream = new MemoryStream();
		target.Save(stream);
		return stream.ToArray();
	}
}
