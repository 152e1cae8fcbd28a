/*
 * Feeds accelerometer readings into a StepDetector and credits each detected step to the signed-in
 * user's current challenge. OnCreate builds the detector and its handler. OnStart reads the
 * sensitivity setting and registers for accelerometer events at UI rate, and OnDestroy
 * unregisters. OnSensorChanged passes each event's x, y and z values straight to AddSample.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Hardware;

using LorriNor.Core;
using LorriNor.Core.Services.Pedometer;

namespace Yeti.Android
{
    [Service]
    public class MotionDroidService : Service, ISensorEventListener
    {
		private StepDetector _stepDetector;
		private SensorManager _sensorManager;
		
		public override IBinder OnBind(Intent intent)
        {
            // This service does not support binding.
            return null; 
        }

		// Initialise
        public override void OnCreate()
        {
			base.OnCreate();

			_stepDetector = new StepDetector();
			_stepDetector.Sensitivity = Settings.Shared.AndroidSensitivity;
			// The detector still counts the step when this handler returns early; only the
			// challenge update is skipped. That happens when there is no signed-in user or current
			// challenge, or when the challenge status is "Expired" or "Complete".
			_stepDetector.StepDetected += delegate()
			{
				User user = Security.GetCurrentSignedInUser();
				
				if(user == null)
				{					
					// we have no user, meaning there is no challenge...
					return;
				}
				
				Challenge currentChallenge = Challenge.GetCurrentChallengeForUser(user.Username);
				
				if(currentChallenge == null)
				{
					// we have no challenge...
					return;
				}
				
				if(currentChallenge.GetStatus() == "Expired")
				{
					// no adding steps
					return;
				}
				
				if(currentChallenge.GetStatus() == "Complete")
				{
					// no adding steps
					return;
				}
				
				currentChallenge.AddStep();
			};
        }
		
        public override void OnStart(Intent intent, int startId)
        {
            base.OnStart(intent, startId);
			
			// Re-read on each start, so a changed sensitivity setting applies without recreating
			// the service.
			_stepDetector.Sensitivity = Settings.Shared.AndroidSensitivity;
			
			// Start the service and register the sensoer...
			_sensorManager = (SensorManager)GetSystemService(Context.SensorService);			
			_sensorManager.RegisterListener(this, _sensorManager.GetDefaultSensor(SensorType.Accelerometer), SensorDelay.Ui);
        }
			
		public override void OnDestroy()
        {			
			// _sensorManager is only assigned in OnStart, so unregistering relies on OnStart
			// having run.
			base.OnDestroy();
			
			// Stop Listening for steps...
			_sensorManager.UnregisterListener(this);
        }

        public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
        {}

        public void OnSensorChanged(SensorEvent e)
        {	
			double x = e.Values[0];
			double y = e.Values[1];
			double z = e.Values[2];
			
			_stepDetector.AddSample(x, y, z);
        }
    }
}
