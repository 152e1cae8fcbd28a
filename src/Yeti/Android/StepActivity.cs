/*
 * Shows the progress of the current challenge and refreshes it once a second. The timer's Elapsed
 * callback posts the reload to the UI thread. The timer starts in OnCreate and OnResume, and stops
 * in OnPause, in OnStop and when the challenge is complete. A sensitivity panel is shown only for
 * one specific username. Its two seek bars map progress to sensitivity by dividing by 100.
 * Releasing the Android slider saves the value and restarts the motion service, and the apply
 * button sends both values to the web service.
 */
using System;
using System.Timers;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using LorriNor.Core;

namespace Yeti.Android
{
    [Activity (Label = "Steps", ScreenOrientation=ScreenOrientation.Portrait)]
    public class StepActivity:Activity
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the refresh is
        /// wrapped in RunOnUiThread.
        /// </summary>
        Timer _timer;

        TextView _date;
        TextView _challenge;
        TextView _totalSteps;
        TextView _steps;
        TextView _distance;
        TextView _duration;
        TextView _progress;
        TextView _speed;

        RelativeLayout _sliderLayout;
        TextView _sensitivityValue;
        TextView _sensitivityIOSValue;

        SeekBar _slider;
        SeekBar _sliderIOS;

        Button _applySensitivityBtn;



        protected override void OnCreate (Bundle bundle)
        {
            base.OnCreate (bundle);



            SetContentView (Resource.Layout.Step);
            _date = FindViewById<TextView> (Resource.Id.LabelDateValue);
            _challenge = FindViewById<TextView> (Resource.Id.LabelChallengeValue);
            _totalSteps = FindViewById<TextView> (Resource.Id.LabelTotalStepsValue);
            _steps = FindViewById<TextView> (Resource.Id.LabelStepsValue);
            _distance = FindViewById<TextView> (Resource.Id.LabelDistanceValue);
            _duration = FindViewById<TextView> (Resource.Id.LabelDurationValue);
            _progress = FindViewById<TextView> (Resource.Id.LabelProgressValue);
            _speed = FindViewById<TextView> (Resource.Id.LabelSpeedValue);


            _sliderLayout = FindViewById<RelativeLayout> (Resource.Id.SensitivityLayout);
            _sensitivityValue = FindViewById<TextView> (Resource.Id.LabelSensitivityValue);
            _slider = FindViewById<SeekBar> (Resource.Id.SensitivitySlider);
            // The stored sensitivity is scaled to slider progress: 0.35 becomes 35.
            _slider.Progress = Convert.ToInt32(Settings.Shared.AndroidSensitivity * 100);
            _sliderIOS = FindViewById<SeekBar> (Resource.Id.SensitivitySliderIOS);
            _sliderIOS.Progress = Convert.ToInt32(Settings.Shared.IOSSensitivity * 100);
            _sensitivityValue = FindViewById<TextView> (Resource.Id.LabelSensitivityValue);
            // This initial label uses plain ToString, while the slider handlers format with N2
            // (two decimals).
            _sensitivityValue.Text =Settings.Shared.AndroidSensitivity.ToString();

            _sensitivityIOSValue = FindViewById<TextView> (Resource.Id.LabelSensitivityIOSValue);
            _sensitivityIOSValue.Text =Settings.Shared.IOSSensitivity.ToString();

            _sliderLayout.Visibility = ViewStates.Invisible;
            _slider.StopTrackingTouch += delegate(object sender, SeekBar.StopTrackingTouchEventArgs e) {
                System.Console.WriteLine(e.SeekBar.Progress / 100.0f);
                // A progress of 35 is stored as 0.35f.
                Settings.Shared.AndroidSensitivity = e.SeekBar.Progress / 100.0f;
                _sensitivityValue.Text = Settings.Shared.AndroidSensitivity.ToString("N2");
                // Only the Android slider restarts the motion service; the iOS slider below only
                // saves its value.
                StopService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
                StartService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
            };

            _sliderIOS.StopTrackingTouch += delegate(object sender, SeekBar.StopTrackingTouchEventArgs e) {
                System.Console.WriteLine(e.SeekBar.Progress / 100.0f);
                Settings.Shared.IOSSensitivity = e.SeekBar.Progress / 100.0f;
                _sensitivityIOSValue.Text = Settings.Shared.IOSSensitivity.ToString("N2");
            };

            _applySensitivityBtn = FindViewById<Button>(Resource.Id.ApplySensitivity);
            _applySensitivityBtn.Click += delegate {
                User current = Security.GetCurrentSignedInUser();
                // The values are read back from the labels, so those labels must hold text that
                // float.Parse accepts for the current culture. A signed-in user is also required.
                var result =  WebService.SetSensitivity(current.Username, current.SessionKey, float.Parse(_sensitivityValue.Text), float.Parse(_sensitivityIOSValue.Text));
                if(result.Result == WebService.WebServiceResult.Success){
                    DisplayAlert("Success", "Global Sensitivity Set");
                }else
                {
                    DisplayAlert("Failed", "Global Sensitivity Failed to Set");
                }
            };

            _timer = new System.Timers.Timer ();
            // Ticks every 1000 ms; the timer stays disabled until Start is called below.
            _timer.Interval = 1000;
            _timer.Enabled = false;
            _timer.Elapsed += delegate {
                RunOnUiThread(()=>{
                    LoadCurrentChallengeStatus();
                });
            };
            
            // An immediate load fills the screen before the first tick, one second later.
            LoadCurrentChallengeStatus ();
            _timer.Start ();
        }

        protected override void OnResume ()
        {
            base.OnResume ();
            if (_timer != null) 
            {
                // Resumes the once-a-second refresh stopped in OnPause. This also restarts a timer
                // that was stopped because the challenge was complete.
                _timer.Start ();
            }
        }
        
        protected override void OnPause ()
        {
            base.OnPause ();
            if (_timer != null) 
            {
                _timer.Stop ();
            }
        }
        
        protected override void OnStop ()
        {
            base.OnStop ();
            if (_timer != null) 
            {
                _timer.Stop ();
            }
        }
        



        void LoadCurrentChallengeStatus ()
        {
            User currentUser = Security.GetCurrentSignedInUser ();
            if (currentUser == null) 
            {
                // Without a signed-in user, the existing text is left untouched.
                return;
            }

            // The username comparison here is exact and case-sensitive.
            if(currentUser.Username == "norteno"){
                _sliderLayout.Visibility = ViewStates.Visible;
            }else{
                _sliderLayout.Visibility = ViewStates.Invisible;
            }
            
            Challenge challenge = Challenge.GetCurrentChallengeForUser (currentUser.Username);
            if (challenge != null) 
            {
                if(challenge.IsComplete()){
                    // A completed challenge stops further ticks, but its final values are still
                    // displayed below.
                    _timer.Stop();
                }
                bool useMiles = Settings.Shared.IsMiles;
                _date.Text = challenge.GetStartEndString();
                _challenge.Text = challenge.Name;
                _totalSteps.Text = challenge.TargetSteps.ToString() + " Steps";
                _steps.Text = challenge.GetSteps ();
                _distance.Text = challenge.GetDistanceTraveled (useMiles);
                _duration.Text = challenge.GetDuration ();
                _progress.Text = challenge.GetProgress ();
                _speed.Text = challenge.GetSpeed (useMiles);
            } 
            else 
            {
                // With no current challenge, every field is cleared and the name field shows a
                // placeholder instead.
                _date.Text = string.Empty;
                _challenge.Text = "No Challenge In Progress";
                _totalSteps.Text = string.Empty;
                _steps.Text = string.Empty;
                _distance.Text = string.Empty;
                _duration.Text = string.Empty;
                _progress.Text = string.Empty;
                _speed.Text = string.Empty;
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

    }
}
