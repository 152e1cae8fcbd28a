/*
 * Launcher entry point that immediately opens the sign-in screen; because NoHistory is set, it
 * does not remain on the back stack.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Timers;

using LorriNor.Core;

namespace Yeti.Android
{
	[Activity(Theme = "@style/Theme.Splash", MainLauncher=true, NoHistory=true, ScreenOrientation = ScreenOrientation.Portrait)]
	public class SplashActivity : Activity
	{	
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate(bundle);
			StartActivity (typeof(LoginActivity));
		}
	}
}
