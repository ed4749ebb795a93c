// Stand-in of ZXing.Net.Mobile's camera scanner: the images the user shows the camera are decoded
// with ZXing.Net and each code found is handed to the app's callback, off the UI thread.
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using SkiaSharp;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public int DelayBetweenContinuousScans { get; set; }
		public bool AutoRotate { get; set; }
	}

	public class ZXingScannerFragment : AndroidX.Fragment.App.Fragment
	{
		Action<Result> callback;

		public bool IsTorchOn { get; private set; }

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new Preview(container.Context, this);

		public void StartScanning(Action<Result> scanResultHandler, MobileBarcodeScanningOptions options = null) => callback = scanResultHandler;

		public void StopScanning() => callback = null;

		public void ToggleTorch() => IsTorchOn = !IsTorchOn;

		internal bool Scanning => callback != null;

		/// <summary>The camera sees this image: a code found in it goes to the app.</summary>
		internal void See(string file)
		{
			var handler = callback;
			Task.Run(() =>
			{
				using var bitmap = SKBitmap.Decode(file);
				var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height,
					bitmap.ColorType == SKColorType.Rgba8888 ? RGBLuminanceSource.BitmapFormat.RGBA32 : RGBLuminanceSource.BitmapFormat.BGRA32);
				var result = new BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(source);
				if (result != null) handler(result);
			});
		}

		sealed class Preview : View
		{
			readonly ZXingScannerFragment scanner;

			public Preview(Context context, ZXingScannerFragment scanner) : base(context) { this.scanner = scanner; }

			internal override string Describe() =>
				"camera " + (scanner.Scanning ? "scanning" : "stopped") + ", torch " + (scanner.IsTorchOn ? "on" : "off");
		}
	}
}
