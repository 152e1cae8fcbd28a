// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res of Xamarin's
// Mono.Android: only the members the app calls, run by the stand-in device in Device.cs.
using System;
using Android.Graphics.Drawables;
using AndroidHost;

namespace Android.Content
{
	public abstract class Context
	{
		public const string SensorService = "sensor";

		public Android.Content.Res.Resources Resources
		{
			get { return new Android.Content.Res.Resources(); }
		}

		public void StartActivity(Type type)
		{
			Device.StartActivity(type);
		}

		public void StartService(Intent service)
		{
			Device.StartService(service);
		}

		public void StopService(Intent service)
		{
			Device.StopService(service);
		}

		public object GetSystemService(string name)
		{
			return name == SensorService ? Device.Sensors : null;
		}
	}

	public class Intent
	{
		internal Type Component { get; private set; }

		public Intent(Context packageContext, Type type)
		{
			Component = type;
		}

		/// <summary>The device has one task, so flags change nothing.</summary>
		public Intent AddFlags(ActivityFlags flags)
		{
			return this;
		}
	}

	[Flags]
	public enum ActivityFlags
	{
		NewTask = 0x10000000
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		/// <summary>The index of the chosen item, or -1 for the positive button.</summary>
		public int Which { get; private set; }
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation
	{
		Portrait = 1
	}
}

namespace Android.Content.Res
{
	public class Resources
	{
		/// <summary>The app's Resources/drawable file for Resource.Drawable id; a missing one throws.</summary>
		public Drawable GetDrawable(int id)
		{
			string name = Device.ResourceName("Drawable", id);
			using (Device.OpenResource("drawable/" + name + ".png"))
				return new Drawable();
		}
	}
}
