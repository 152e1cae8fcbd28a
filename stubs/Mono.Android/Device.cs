// Stand-in for an Android device running the app: it holds what the platform keeps for an app
// (the shown activity, running services, the accelerometer, open dialogs) and reads the app's
// resources through its Resource class. It is not Android; Host.cs drives it from text commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
	internal static class Device
	{
		static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

		/// <summary>Held while the host handles input and while RunOnUiThread runs an action.</summary>
		internal static readonly object UiLock = new object();
		internal static readonly SensorManager Sensors = new SensorManager();
		internal static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
		internal static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();
		internal static Assembly App;
		internal static Type ResourceClass;
		internal static Activity Shown;
		static int _startId;

		internal static void Load(Assembly app)
		{
			if (Shown != null)
			{
				Shown.PerformPause();
				Shown.PerformStop();
			}
			foreach (Service service in Services.Values.ToList())
				service.OnDestroy();
			Services.Clear();
			Dialogs.Clear();
			Sensors.Clear();
			Shown = null;
			App = app;
			ResourceClass = null;
			foreach (object attribute in app.GetCustomAttributes(typeof(Android.Runtime.ResourceDesignerAttribute), false))
				ResourceClass = app.GetType(((Android.Runtime.ResourceDesignerAttribute)attribute).FullName, true);
			if (ResourceClass == null)
				throw new InvalidOperationException(app.GetName().Name + " has no ResourceDesigner attribute");
		}

		internal static Type MainLauncher()
		{
			return App.GetTypes().First(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.MainLauncher));
		}

		#region Resources

		static IEnumerable<FieldInfo> Fields(string kind)
		{
			Type nested = ResourceClass.GetNestedType(kind);
			return nested == null ? Enumerable.Empty<FieldInfo>() : nested.GetFields(BindingFlags.Public | BindingFlags.Static);
		}

		/// <summary>The name of resource id in Resource.kind; a missing one throws, as on a device.</summary>
		internal static string ResourceName(string kind, int id)
		{
			FieldInfo field = Fields(kind).FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
			if (field == null)
				throw new InvalidOperationException(string.Format("Resource ID #0x{0:x} ({1}) not found", id, kind));
			return field.Name;
		}

		/// <summary>The value of Resource.kind.name, or null where there is none.</summary>
		internal static int? ResourceId(string kind, string name)
		{
			FieldInfo field = Fields(kind).FirstOrDefault(f => f.Name == name);
			return field == null ? (int?)null : (int)field.GetValue(null);
		}

		internal static Stream OpenResource(string path)
		{
			Stream stream = App.GetManifestResourceStream("Resources/" + path);
			if (stream == null)
				throw new FileNotFoundException("The app has no resource " + path);
			return stream;
		}

		internal static string GetString(int id)
		{
			string name = ResourceName("String", id);
			using (Stream stream = OpenResource("values/Strings.xml"))
			{
				XElement element = XDocument.Load(stream).Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name);
				if (element == null)
					throw new InvalidOperationException("No string named " + name + " in Strings.xml");
				return element.Value;
			}
		}

		/// <summary>Builds one view per element of the layout; android:id="@+id/X" gives it Resource.Id.X.</summary>
		internal static View Inflate(int layoutId)
		{
			string name = ResourceName("Layout", layoutId);
			using (Stream stream = OpenResource("layout/" + name + ".axml"))
				return Build(XDocument.Load(stream).Root);
		}

		static View Build(XElement element)
		{
			Assembly android = typeof(View).Assembly;
			Type type = android.GetType("Android.Widget." + element.Name.LocalName) ?? android.GetType("Android.Views." + element.Name.LocalName);
			if (type == null || !typeof(View).IsAssignableFrom(type))
				type = element.HasElements ? typeof(ViewGroup) : typeof(View);
			View view = (View)Activator.CreateInstance(type, true);

			string id = (string)element.Attribute(AndroidNs + "id");
			if (id != null && id.Contains("id/") && !id.StartsWith("@android:"))
			{
				string idName = id.Substring(id.IndexOf('/') + 1);
				int? value = ResourceId("Id", idName);
				if (value == null)
					throw new InvalidOperationException("Resource.Id has no " + idName);
				view.Id = value.Value;
			}
			string text = (string)element.Attribute(AndroidNs + "text");
			TextView textView = view as TextView;
			if (text != null && textView != null)
				textView.Text = text.StartsWith("@string/") ? GetString(ResourceId("String", text.Substring(8)) ?? 0) : text;

			foreach (XElement child in element.Elements())
				((ViewGroup)view).AddView(Build(child));
			return view;
		}

		#endregion

		#region Activities and services

		/// <summary>
		/// The shown activity is paused and stopped (and finished if NoHistory); the new one is
		/// created, and resumed if it is still the one shown once OnCreate is done.
		/// </summary>
		internal static void StartActivity(Type type)
		{
			Activity next = (Activity)Activator.CreateInstance(type);
			Activity left = Shown;
			Shown = next;
			if (left != null)
			{
				left.PerformPause();
				left.PerformStop();
				if (IsNoHistory(left.GetType()))
					left.PerformDestroy();
			}
			next.PerformCreate();
			if (Shown == next)
				next.PerformResume();
		}

		static bool IsNoHistory(Type type)
		{
			return type.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.NoHistory);
		}

		internal static void StartService(Intent intent)
		{
			Service service;
			if (!Services.TryGetValue(intent.Component, out service))
			{
				service = (Service)Activator.CreateInstance(intent.Component);
				Services[intent.Component] = service;
				service.OnCreate();
			}
			service.OnStart(intent, ++_startId);
		}

		internal static void StopService(Intent intent)
		{
			Service service;
			if (Services.TryGetValue(intent.Component, out service))
			{
				Services.Remove(intent.Component);
				service.OnDestroy();
			}
		}

		#endregion
	}
}
