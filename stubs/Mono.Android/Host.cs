// Stand-in host program for the stand-in Android device (Device.cs): it loads the app's assembly,
// starts its MainLauncher activity and then takes one command a line, as a person's hand on the
// device would. It is not Android.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
	public static class Host
	{
		const string Usage = "commands: type <Id> <text>, click <Id>, item <Id> <row>, seek <Id> <progress>, tab <n>, ok, choose <n>, shake <x> <y> <z>, wait <ms>, screen, quit";

		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: Mono.Android.exe <app assembly>");
				return 2;
			}
			Start(Assembly.LoadFrom(args[0]));
			Console.WriteLine(Usage);
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				if (Console.IsInputRedirected)
					Console.WriteLine("> " + line);
				if (!Execute(line))
					break;
			}
			return 0;
		}

		/// <summary>Loads the app on a fresh device and starts its MainLauncher activity.</summary>
		public static void Start(Assembly app)
		{
			lock (Device.UiLock)
			{
				Device.Load(app);
				Device.StartActivity(Device.MainLauncher());
			}
		}

		/// <summary>Runs one command; false for quit. A wrong command prints why.</summary>
		public static bool Execute(string line)
		{
			string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				return true;
			string command = words[0];
			if (command == "quit")
				return false;
			try
			{
				if (command == "wait")
				{
					Thread.Sleep(Number(words, 1));
					return true;
				}
				lock (Device.UiLock)
					Run(command, words);
			}
			catch (HostException ex)
			{
				Console.WriteLine(ex.Message);
			}
			return true;
		}

		static void Run(string command, string[] words)
		{
			switch (command)
			{
				case "type":
					// Sets Text in one step and raises no event, since this TextView has none;
					// typing on Android also raises text-change events.
					Find<TextView>(words).Text = words.Length > 2 ? words[2] : string.Empty;
					break;
				case "click":
					if (!Find<View>(words).PerformClick())
						throw new HostException(words[1] + " takes no click");
					break;
				case "item":
					// PerformItemClick returns true for any row in range even with no ItemClick
					// handler, unlike Android's, which returns false when no listener is set.
					if (!Find<ListView>(words).PerformItemClick(Number(words, 2)))
						throw new HostException(words[1] + " has no row " + words[2]);
					break;
				case "seek":
					// Drag sets Progress and raises only StopTrackingTouch, since this SeekBar has
					// no other events; a drag on Android also raises StartTrackingTouch and
					// ProgressChanged.
					Find<SeekBar>(words).Drag(Number(words, 2));
					break;
				case "tab":
					TabActivity tabs = Device.Shown as TabActivity;
					int tab = Number(words, 1);
					if (tabs == null || tab < 0 || tab >= tabs.TabHost.Tabs.Count)
						throw new HostException("no tab " + tab + " on this screen");
					tabs.TabHost.CurrentTab = tab;
					break;
				case "ok":
					if (!OpenDialog().PressPositive())
						throw new HostException("the dialog has no button");
					break;
				case "choose":
					if (!OpenDialog().Choose(Number(words, 1)))
						throw new HostException("the dialog has no item " + words[1]);
					break;
				case "shake":
					string[] axes = string.Join(" ", words.Skip(1)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					float[] values = new float[3];
					if (axes.Length != 3 || !axes.Select((a, i) => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
						throw new HostException("shake takes three numbers: x y z");
					Device.Sensors.Deliver(values[0], values[1], values[2]);
					break;
				case "screen":
					Screen();
					break;
				default:
					throw new HostException("unknown command " + command + "; " + Usage);
			}
		}

		static int Number(string[] words, int index)
		{
			int value;
			if (words.Length <= index || !int.TryParse(words[index].Split(' ')[0], out value))
				throw new HostException(words[0] + " needs a whole number");
			return value;
		}

		static AlertDialog OpenDialog()
		{
			if (Device.Dialogs.Count == 0)
				throw new HostException("no dialog is open");
			return Device.Dialogs[Device.Dialogs.Count - 1];
		}

		/// <summary>The view named by Resource.Id words[1] on the shown screen, the shown tab's first.</summary>
		static T Find<T>(string[] words) where T : View
		{
			if (words.Length < 2)
				throw new HostException(words[0] + " needs an Id");
			string name = words[1];
			int? id = Device.ResourceId("Id", name);
			if (id == null)
				throw new HostException("Resource.Id has no " + name);
			View view = Screens().Select(a => a.FindViewById<View>(id.Value)).FirstOrDefault(v => v != null);
			if (view == null)
				throw new HostException("no view " + name + " on this screen");
			T typed = view as T;
			if (typed == null)
				throw new HostException(name + " is a " + view.GetType().Name + ", not a " + typeof(T).Name);
			return typed;
		}

		static Activity[] Screens()
		{
			TabActivity tabs = Device.Shown as TabActivity;
			Activity tab = tabs == null ? null : tabs.TabHost.CurrentActivity;
			return new[] { tab, Device.Shown }.Where(a => a != null).ToArray();
		}

		static void Screen()
		{
			Activity shown = Device.Shown;
			if (shown == null)
			{
				Console.WriteLine("nothing is shown");
				return;
			}
			Console.WriteLine("== " + shown.GetType().Name + " ==");
			Print(shown.Content, "");
			TabActivity tabs = shown as TabActivity;
			if (tabs != null)
			{
				TabHost host = tabs.TabHost;
				Console.WriteLine("tabs: " + string.Join("  ", host.Tabs.Select((t, i) => i + " " + t.Label + (i == host.CurrentTab ? "*" : ""))));
				if (host.CurrentActivity != null)
				{
					Console.WriteLine("== " + host.CurrentActivity.GetType().Name + " (tab " + host.CurrentTab + ") ==");
					Print(host.CurrentActivity.Content, "");
				}
			}
			Console.WriteLine("services: " + string.Join(", ", Device.Services.Keys.Select(t => t.Name)));
			foreach (AlertDialog dialog in Device.Dialogs)
				Console.WriteLine("open dialog: " + dialog.Title);
		}

		/// <summary>Prints each view that has an id: name, kind, text or progress, visibility.</summary>
		static void Print(View view, string indent)
		{
			if (view == null)
				return;
			if (view.Id != 0)
			{
				string name = Device.ResourceName("Id", view.Id);
				string value = view is TextView ? " \"" + ((TextView)view).Text + "\"" : view is SeekBar ? " " + ((SeekBar)view).Progress : "";
				Console.WriteLine(indent + name + " " + view.GetType().Name + value + " " + view.Visibility + (view.Enabled ? "" : " Disabled"));
				ListView list = view as ListView;
				if (list != null)
				{
					int row = 0;
					foreach (View rowView in list.Rows())
						Console.WriteLine(indent + "  row " + row++ + ": " + string.Join(" | ", Texts(rowView)));
				}
			}
			ViewGroup group = view as ViewGroup;
			if (group != null && !(view is ListView))
				foreach (View child in group.Children)
					Print(child, indent);
		}

		static string[] Texts(View view)
		{
			ViewGroup group = view as ViewGroup;
			if (group != null)
				return group.Children.SelectMany(Texts).ToArray();
			TextView text = view as TextView;
			return text == null ? new string[0] : new[] { text.Text };
		}

		class HostException : Exception
		{
			public HostException(string message) : base(message)
			{
			}
		}
	}
}
