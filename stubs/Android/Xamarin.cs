// Stand-in of Xamarin.Essentials (Platform, Preferences, SecureStorage: files in the device's data
// folder) and of Xamarin.Controls.SignaturePad (the strokes the user draws, rendered with SkiaSharp).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using SkiaSharp;
using StandIn;

namespace Xamarin.Essentials
{
	/// <summary>
	/// Xamarin.Essentials' calls are answered from the device's stored keys, and the signature pad
	/// keeps the strokes drawn on it and renders them to an image with SkiaSharp.
	/// </summary>
	public static class Platform
	{
		/// <summary>
		/// This stub does nothing here, while Xamarin.Essentials keeps the activity for its later
		/// calls.
		/// </summary>
		public static void Init(Activity activity, Bundle bundle) { }
	}

	public static class Preferences
	{
		public static string Get(string key, string defaultValue) => Device.Preferences.Get(key) ?? defaultValue;

		public static int Get(string key, int defaultValue) => int.TryParse(Device.Preferences.Get(key), out var value) ? value : defaultValue;

		public static void Set(string key, string value) => Device.Preferences.Set(key, value);

		public static void Set(string key, int value) => Device.Preferences.Set(key, value.ToString(CultureInfo.InvariantCulture));

		public static void Remove(string key) => Device.Preferences.Set(key, null);
	}

	public static class SecureStorage
	{
		public static Task<string> GetAsync(string key) => Task.FromResult(Device.SecureStorage.Get(key));

		public static Task SetAsync(string key, string value)
		{
			Device.SecureStorage.Set(key, value);
			return Task.CompletedTask;
		}
	}
}

namespace Xamarin.Controls
{
	public enum SignatureImageFormat { Jpeg, Png }

	public class SignaturePadView : RelativeLayout
	{
		internal readonly List<List<SKPoint>> Strokes = new List<List<SKPoint>>();

		public SignaturePadView(Context context) : base(context)
		{
			Caption = new TextView(context);
			ClearLabel = new TextView(context);
			ClearLabel.Click += (s, e) => Strokes.Clear();
			AddView(Caption);
			AddView(ClearLabel);
		}

		public TextView Caption { get; }
		public TextView ClearLabel { get; }
		public Color SignatureLineColor { get; set; }

		/// <summary>The signature drawn on the fill colour and cropped to its strokes; no image while blank.</summary>
		public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor)
		{
			if (Strokes.Count == 0) return Task.FromResult<Stream>(null);
			var points = Strokes.SelectMany(s => s).ToList();
			float left = points.Min(p => p.X) - 10, top = points.Min(p => p.Y) - 10;
			using var bitmap = new SKBitmap((int)(points.Max(p => p.X) - left) + 10, (int)(points.Max(p => p.Y) - top) + 10);
			using (var canvas = new SKCanvas(bitmap))
			using (var paint = new SKPaint { Color = strokeColor.Sk, StrokeWidth = 3, IsAntialias = true })
			{
				canvas.Clear(fillColor.Sk);
				foreach (var stroke in Strokes)
				{
					for (int i = 1; i < stroke.Count; i++) canvas.DrawLine(stroke[i - 1].X - left, stroke[i - 1].Y - top, stroke[i].X - left, stroke[i].Y - top, paint);
				}
			}
			var data = bitmap.Encode(format == SignatureImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 100);
			return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
		}

		internal override string Describe() => Strokes.Count == 0 ? "signature: blank" : "signature: " + Strokes.Count + " stroke(s)";
	}
}
