// Stand-in for Android.Graphics, Android.Hardware, Android.OS and Android.Runtime of Xamarin's
// Mono.Android: only the members the app calls. The accelerometer delivers the samples that the
// host is given (Host.cs, "shake").
using System;
using System.Collections.Generic;

namespace Android.Graphics
{
	public class Typeface
	{
		public static readonly Typeface SansSerif = new Typeface();
	}

	public enum TypefaceStyle
	{
		Normal = 0
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable
	{
		internal Drawable()
		{
		}
	}
}

namespace Android.Hardware
{
	public enum SensorType
	{
		Accelerometer = 1
	}

	public enum SensorDelay
	{
		Ui = 2
	}

	public enum SensorStatus
	{
	}

	public class Sensor
	{
		internal Sensor()
		{
		}
	}

	public class SensorEvent
	{
		internal SensorEvent(IList<float> values)
		{
			Values = values;
		}

		public IList<float> Values { get; private set; }
	}

	public interface ISensorEventListener
	{
		void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
		void OnSensorChanged(SensorEvent e);
	}

	public class SensorManager
	{
		readonly Sensor _accelerometer = new Sensor();
		readonly List<ISensorEventListener> _listeners = new List<ISensorEventListener>();

		public Sensor GetDefaultSensor(SensorType type)
		{
			return type == SensorType.Accelerometer ? _accelerometer : null;
		}

		/// <summary>A listener registered again still gets each sample once.</summary>
		public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rateUs)
		{
			if (sensor == null)
				return false;
			if (!_listeners.Contains(listener))
				_listeners.Add(listener);
			return true;
		}

		public void UnregisterListener(ISensorEventListener listener)
		{
			_listeners.Remove(listener);
		}

		internal void Deliver(float x, float y, float z)
		{
			foreach (ISensorEventListener listener in _listeners.ToArray())
				listener.OnSensorChanged(new SensorEvent(new[] { x, y, z }));
		}

		internal void Clear()
		{
			_listeners.Clear();
		}
	}
}

namespace Android.OS
{
	public class Bundle
	{
	}

	public interface IBinder
	{
	}
}

namespace Android.Runtime
{
	/// <summary>Names the app's Resource class, through which the device finds its resources.</summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; private set; }
		public bool IsApplication { get; set; }
	}
}
