// Stand-in of the phone's own apps that the app starts with intents: a browser, the location
// settings and a camera app.
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Provider;

namespace StandIn
{
	internal static class SystemApps
	{
		public static Type For(Intent intent) => intent.Action switch
		{
			Intent.ActionView => typeof(BrowserActivity),
			Settings.ActionLocationSourceSettings => typeof(LocationSettingsActivity),
			MediaStore.ActionImageCapture => typeof(CameraAppActivity),
			_ => null
		};
	}

	[Activity(Label = "Navigateur")]
	internal sealed class BrowserActivity : Activity
	{
		internal override string Describe() => "url: " + Intent.Data;
	}

	[Activity(Label = "Paramètres de localisation")]
	internal sealed class LocationSettingsActivity : Activity
	{
		internal override string Describe() => "location: " + (Device.IsOn("location") ? "on" : "off");
	}

	[Activity(Label = "Appareil photo")]
	internal sealed class CameraAppActivity : Activity
	{
		internal override string Describe() => "viewfinder: show the camera an image (camera FILE), or back to cancel";

		/// <summary>Takes the picture: the image is saved where the app asked, and the app gets Ok.</summary>
		internal void Take(string file)
		{
			var output = (Android.Net.Uri)Intent.Extras?.Get(MediaStore.ExtraOutput);
			if (output != null) File.Copy(file, output.Path, true);
			SetResult(Result.Ok, new Intent());
			Finish();
		}
	}
}
