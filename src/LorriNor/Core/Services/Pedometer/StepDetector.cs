/*
 * Counts steps from accelerometer samples by comparing the direction of each sample with the
 * previous one. A step counts when the cosine between consecutive vectors is at or below
 * Sensitivity and more than 220 ms have passed since the last counted step. A turn inside that
 * window is tallied in InvalidSteps instead. Steps is incremented before StepDetected is raised.
 */
using System;

namespace LorriNor.Core.Services.Pedometer
{
	public class StepDetector
	{	
		double _sensitivity;
		int _steps;
		int _invalidsteps;

		// This is very much the algorithm in action!
		private DateTime _lastStepTime;
		private double lastX;
		private double lastY;
		private double lastZ;

		public double Sensitivity
		{
			get { return _sensitivity; }
			set { _sensitivity = value; }
		}

		public int Steps
		{
			get { return _steps; }
			private set { _steps = value; }
		}
		
		public int InvalidSteps
		{
			get { return _invalidsteps; }
			private set { _invalidsteps = value; }
		}

		public delegate void StepDetectedEventHandler();
		public event StepDetectedEventHandler StepDetected;

		public StepDetector()
		{}

		protected virtual void OnStepDetected()
		{
			Steps++;
			
			if (StepDetected != null)
			{
				StepDetected();
			}
		}

		public void Reset()
		{
			InvalidSteps = 0;
			Steps = 0;
		} 

		public void AddSample(double x, double y, double z)
		{
			bool isValidStep = false;

			double amountOfSignalMutualToBothVectors = (lastX * x) + (lastY * y) + (lastZ * z);

			double vector1Length = Math.Abs(Math.Sqrt((lastX * lastX) + (lastY * lastY) + (lastZ * lastZ)));
			double vector2Length = Math.Abs(Math.Sqrt((x * x) + (y * y) + (z * z)));

			double amountOfSignalThatCouldBeMutual = vector1Length * vector2Length;

			// normalize 
			amountOfSignalMutualToBothVectors = amountOfSignalMutualToBothVectors / amountOfSignalThatCouldBeMutual;
			
			if(amountOfSignalMutualToBothVectors <= Sensitivity)
			{
				isValidStep = true;
			}

			if(isValidStep)
			{				
				DateTime time = DateTime.Now;
				// _lastStepTime starts at DateTime.MinValue, so the first qualifying sample always
				// passes the gap check.
				TimeSpan timeSinceLastStep = new TimeSpan(time.Ticks - _lastStepTime.Ticks);

				if(timeSinceLastStep.TotalMilliseconds > 220)
				{
					OnStepDetected();
					_lastStepTime = time;
				}
				else
				{
					InvalidSteps++;
				}
			}

			lastX = x;
			lastY = y;
			lastZ = z;
		}
	}
}
