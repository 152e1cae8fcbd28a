/*
 * Main tab host shown after sign-in. It creates a SyncService, starts the service's timer and
 * wires a manual sync button. The button is disabled on tap and re-enabled when SyncFinished
 * fires. Sensitivity values are fetched from the web service into Settings.Shared before the tabs
 * are added. Tabs are added in the order Steps, Challenges, Settings, which gives them indexes 0,
 * 1 and 2; SwitchTab uses those indexes.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using LorriNor.Core;

namespace Yeti.Android
{
	[Activity(Label="Yeti", Theme="@android:style/Theme.NoTitleBar", ScreenOrientation = ScreenOrientation.Portrait)]
	public class YetiTabWidget : TabActivity
	{
		/// <summary>
		/// Created after the click handler is attached, but the handler only reads it when the
		/// button is tapped, after OnCreate has finished.
		/// </summary>
		SyncService _syncService;
		
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			this.SetContentView(Resource.Layout.Main);
			
			Button syncButton = this.FindViewById<Button>(Resource.Id.SyncButton);
			syncButton.Click += delegate {
				_syncService.Sync(false);
				this.RunOnUiThread(()=>{
					syncButton.Enabled = false;
				});
			};
			
			_syncService = new SyncService();
			_syncService.StartTimer();
			_syncService.SyncFinished += delegate(SyncResult result) {
				this.RunOnUiThread(()=>{
					// Results from a manual sync are shown in an alert; scheduled results are only
					// written to the console. In both cases the button is re-enabled.
					if( result.ScheduledSync == false)
					{
						DisplayAlert(result.GetMessageTitle(), result.GetMessage());
						System.Console.WriteLine(result.GetMessageTitle() + result.GetMessage());
					}
					else
					{
						System.Console.WriteLine(result.GetMessageTitle() + result.GetMessage());
					}
					syncButton.Enabled = true;
				});
			};
			
			
			//Get sensitivity from service
			var sensitivity = WebService.GetSensitivity();
			// If the request fails, the sensitivities already in Settings.Shared are kept.
			if(sensitivity.Result == WebService.WebServiceResult.Success){
				Settings.Shared.IOSSensitivity = sensitivity.Data.IOSSensitivity;
				Settings.Shared.AndroidSensitivity = sensitivity.Data.AndroidSensitivity;
			}
			

			
			TabHost.TabSpec spec;
			Intent intent;
			
			intent = new Intent(this, typeof(StepActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			spec = TabHost.NewTabSpec("Steps");
			spec.SetIndicator("Steps", Resources.GetDrawable(Resource.Drawable.StepTab));
			spec.SetContent(intent);
			TabHost.AddTab(spec);
			
			intent = new Intent(this, typeof(ChallengeActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			spec = TabHost.NewTabSpec("Challenges");
			spec.SetIndicator("Challenges", Resources.GetDrawable(Resource.Drawable.ChallengeTab));
			spec.SetContent(intent);
			TabHost.AddTab(spec);
			
			intent = new Intent(this, typeof(SettingActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			spec = TabHost.NewTabSpec("Settings");
			spec.SetIndicator("Settings", Resources.GetDrawable(Resource.Drawable.SettingsTab));
			spec.SetContent(intent);
			TabHost.AddTab(spec);

			// Opens on the Steps tab, index 0.
			TabHost.CurrentTab = 0;
			
		}
		
		public void SwitchTab(int tab)
		{
			TabHost.CurrentTab = tab;
		}
		
		void DisplayAlert(string title, string message)
		{
			var alertBuilder = new AlertDialog.Builder(this);
			alertBuilder.SetTitle(title);
			alertBuilder.SetMessage(message);
			alertBuilder.SetPositiveButton("OK", (d, e) => {});		
			var dialog = alertBuilder.Create();
			dialog.Show();
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Forces a garbage collection once the tab host is destroyed.
			System.GC.Collect();
		}
	}
}
