// Stand-in of the Java types that Xamarin.Android binds (Java.Lang, Java.IO, Java.Util): only what the app calls.
using System;

namespace Java.Lang
{
	public interface ICharSequence { }

	public class Object : IDisposable
	{
		public void Dispose() { }
	}

	public class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) { this.value = value; }
		public override string ToString() => value;
	}

	/// <summary>A Java thread: Start runs Run on a background thread.</summary>
	public class Thread : Object
	{
		public virtual void Run() { }

		public void Start() => new System.Threading.Thread(Run) { IsBackground = true }.Start();
	}

	public static class JavaSystem
	{
		/// <summary>Ends the app's process.</summary>
		public static void Exit(int status) => StandIn.Device.Exit();
	}
}

namespace Java.IO
{
	public class IOException : Exception
	{
		public IOException(string message) : base(message) { }
	}

	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public string AbsolutePath { get; }
		public override string ToString() => AbsolutePath;
	}
}

namespace Java.Util
{
	public class UUID : Java.Lang.Object
	{
		readonly Guid value;
		UUID(Guid value) { this.value = value; }
		public static UUID FromString(string text) => new UUID(Guid.Parse(text));
		public override string ToString() => value.ToString();
	}
}
