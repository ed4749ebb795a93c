/*
 * Writes test images into a temporary folder for the run and returns their paths for the phone's
 * camera command. It makes a CODE_128 barcode with ZXing.Net's pixel writer, copied into a
 * SkiaSharp bitmap, and a fixed 1600x1200 photo.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace AlneZa.Tests
{
	/// <summary>Images for the phone's camera: barcodes drawn by ZXing.Net's writer, and a photo.</summary>
	internal static class Images
	{
		static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alneza-images-" + Guid.NewGuid().ToString("N"))).FullName;

		static string Save(SKBitmap bitmap, string name, SKEncodedImageFormat format)
		{
			var file = Path.Combine(dir, name);
			// Disposes the bitmap once encoded; the quality of 90 only affects the JPEG.
			using (bitmap) File.WriteAllBytes(file, bitmap.Encode(format, 90).ToArray());
			return file;
		}

		public static string Barcode(string code)
		{
			var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_128, Options = { Width = 400, Height = 120, Margin = 10 } };
			var pixels = writer.Write(code);
			// A Bgra8888 bitmap of the writer's size lets its pixel bytes be copied straight in.
			var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
			Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
			return Save(bitmap, code + ".png", SKEncodedImageFormat.Png);
		}

		public static string Photo()
		{
			var bitmap = new SKBitmap(1600, 1200);
			using (var canvas = new SKCanvas(bitmap))
			using (var paint = new SKPaint { Color = SKColors.OrangeRed })
			{
				canvas.Clear(SKColors.SkyBlue);
				canvas.DrawCircle(800, 600, 300, paint);
			}
			// Every call writes the same photo.jpg, so one path serves all photo tests.
			return Save(bitmap, "photo.jpg", SKEncodedImageFormat.Jpeg);
		}
	}
}
