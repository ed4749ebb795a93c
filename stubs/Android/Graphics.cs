// Stand-in of Android.Graphics: colours, and bitmaps decoded, scaled and encoded with SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly uint argb;

		Color(uint argb) { this.argb = argb; }

		public static Color Argb(int alpha, int red, int green, int blue) => new Color((uint)(alpha << 24 | red << 16 | green << 8 | blue));

		public static Color Black => new Color(0xFF000000);
		public static Color White => new Color(0xFFFFFFFF);
		public static Color LightGray => new Color(0xFFCCCCCC);
		public static Color Red => new Color(0xFFFF0000);

		internal SKColor Sk => new SKColor(argb);

		public override string ToString() => "#" + argb.ToString("X8");
	}

	public static class PorterDuff
	{
		public enum Mode { SrcAtop = 9 }
	}

	public class Bitmap : Java.Lang.Object
	{
		internal SKBitmap Sk;

		internal Bitmap(SKBitmap bitmap) { Sk = bitmap; }

		public enum CompressFormat { Jpeg, Png }

		public int Width => Sk.Width;
		public int Height => Sk.Height;

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), new SKSamplingOptions(filter ? SKFilterMode.Linear : SKFilterMode.Nearest)));

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using var data = Sk.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
			data.SaveTo(stream);
			return true;
		}

		public void Recycle() => Sk.Dispose();
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}

		/// <summary>Reads the image's size, then (unless only the bounds are asked) its pixels, shrunk by InSampleSize.</summary>
		public static Bitmap DecodeFile(string pathName, Options opts)
		{
			// opts must not be null here, because OutWidth is set unconditionally.
			// BitmapFactory.decodeFile accepts null options.
			using var codec = SKCodec.Create(pathName);
			if (codec == null) return null;
			opts.OutWidth = codec.Info.Width;
			opts.OutHeight = codec.Info.Height;
			if (opts.InJustDecodeBounds) return null;
			var bitmap = SKBitmap.Decode(codec);
			// As on Android, the sample size is taken down to a power of two.
			int sample = 1;
			while (sample * 2 <= opts.InSampleSize) sample *= 2;
			if (sample == 1) return new Bitmap(bitmap);
			var small = bitmap.Resize(new SKImageInfo(Math.Max(1, bitmap.Width / sample), Math.Max(1, bitmap.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
			bitmap.Dispose();
			return new Bitmap(small);
		}
	}
}
