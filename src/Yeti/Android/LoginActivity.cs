/*
 * Sign-in screen. If an authenticated user already exists, OnCreate goes straight to the success
 * path. Otherwise the button calls Authenticate, which hands the result of
 * Security.AuthenticateUser to LoginSuccess or LoginFailed. LoginSuccess restarts the motion
 * service and opens the tab widget. NoHistory keeps this screen off the back stack.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using LorriNor.Core;
using Android.Graphics;

namespace Yeti.Android
{
	[Activity(Label = "Sign In", Theme = "@style/Theme.Splash", NoHistory = true)]
	public class LoginActivity : Activity
	{	
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			SetContentView (Resource.Layout.Login);
			EditText usernameTextbox = FindViewById<EditText> (Resource.Id.TextBoxEmail);
			EditText passwordTextbox = FindViewById<EditText> (Resource.Id.TextBoxPassword);
			
			passwordTextbox.SetTypeface (Typeface.SansSerif, TypefaceStyle.Normal);

			
			User currentUser = Security.GetCurrentSignedInUser ();
			if (currentUser != null && currentUser.IsAuthenticated) {
				LoginSuccess ();
			} else {
				Button submitButton = FindViewById<Button> (Resource.Id.ButtonSignIn);
				submitButton.Click += delegate {
					// Demo data is inserted after the authentication attempt because that step
					// reads whichever user is signed in at that point.
					Authenticate (usernameTextbox.Text, passwordTextbox.Text);
					InsertNortenoDemoData();
				};
			}
		}

		void Authenticate (string username, string password)
		{
			Security.AuthenticateResult result = Security.AuthenticateUser (username, password);
			if (result == Security.AuthenticateResult.Success) {
				LoginSuccess ();
			} else {
				LoginFailed (result);
			}
		}
		
		void LoginSuccess ()
		{
			// Stopping before starting means a motion service that is already running gets
			// restarted rather than left as it was.
			this.StopService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
			this.StartService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
			StartActivity (typeof(YetiTabWidget));
		}

		void LoginFailed (Security.AuthenticateResult result)
		{
			// A failed sign-in also stops the motion service.
			this.StopService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
			// Only NoNetwork gets the connection message; every other non-success result is
			// reported as wrong credentials.
			if (result == Security.AuthenticateResult.NoNetwork) {
				DisplayAlert ("Network Connection", "Could not connect to the server. Check your internet.");
			} else {
				DisplayAlert ("Incorrect email or password", "Try your email or password again");
			}
		}
		
		void DisplayAlert (string title, string message)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetTitle (title);
			builder.SetMessage (message);
			builder.SetPositiveButton ("OK", (d, e) => { });
			builder.Show ();
		}

		void InsertNortenoDemoData ()
		{		
			//Insert Dummy Data for demo
			User user = Security.GetCurrentSignedInUser();
			// The demo challenges are created only for one specific username, which is compared
			// ignoring case.
			if(user == null)return;
			if(user.Username.Equals("norteno", StringComparison.OrdinalIgnoreCase)){
				// The three demo challenges use ids -1, -2 and -3. Each starts one day ago and
				// ends one day, one month or five years from now.
				Challenge challenge = Challenge.CreateNew(-1, "Walk in the Dales", "Test Desc", DateTime.Now.AddDays(-1),DateTime.Now.AddDays(1),1,"norteno");
				challenge.Save();
				Challenge challenge2 = Challenge.CreateNew(-2, "Walk in the Mountains", "Test Desc", DateTime.Now.AddDays(-1),DateTime.Now.AddMonths(1),1,"norteno");
				challenge2.Save();
				Challenge challenge3 = Challenge.CreateNew(-3, "Walk in the World", "Test Desc", DateTime.Now.AddDays(-1),DateTime.Now.AddYears(5),1,"norteno");
				challenge3.Save();
			}
		}
	}
}
