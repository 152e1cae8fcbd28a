// Stand-in for Android.App of Xamarin's Mono.Android: only the members the app calls, run by the
// stand-in device in Device.cs.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidHost;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ServiceAttribute : Attribute
	{
	}

	public class Activity : Context
	{
		View _content;

		internal bool IsResumed { get; private set; }
		internal View Content { get { return _content; } }

		/// <summary>The TabActivity whose tab shows this activity; null for a top-level one.</summary>
		public Activity Parent { get; internal set; }

		public LayoutInflater LayoutInflater
		{
			get { return new LayoutInflater(); }
		}

		/// <summary>
		/// The lifecycle methods here have empty bodies and nothing checks that an override calls
		/// them; on Android, an override of OnCreate, OnResume, OnPause, OnStop or OnDestroy that
		/// skips the base call throws SuperNotCalledException.
		/// </summary>
		protected virtual void OnCreate(Bundle bundle) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }

		public void SetContentView(int layoutResID)
		{
			_content = Device.Inflate(layoutResID);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return _content == null ? null : _content.FindViewById<T>(id);
		}

		/// <summary>Runs the action serialized with the host's input, from any thread.</summary>
		public void RunOnUiThread(Action action)
		{
			// Runs the action at once on the calling thread, holding the lock; Android instead
			// posts it to the UI thread's queue unless the caller is already on that thread.
			lock (Device.UiLock)
				action();
		}

		internal void PerformCreate()
		{
			OnCreate(null);
		}

		internal virtual void PerformResume()
		{
			IsResumed = true;
			OnResume();
		}

		internal virtual void PerformPause()
		{
			if (!IsResumed)
				return;
			IsResumed = false;
			OnPause();
		}

		internal virtual void PerformStop()
		{
			OnStop();
		}

		internal void PerformDestroy()
		{
			OnDestroy();
		}
	}

	/// <summary>An activity whose content holds a TabHost; each tab shows an activity of its own.</summary>
	public class TabActivity : Activity
	{
		public TabHost TabHost
		{
			get
			{
				// Takes the first TabHost in the content, whatever its id; Android's TabActivity
				// needs the TabHost's id to be the platform's tabhost id and throws otherwise.
				TabHost host = Content == null ? null : Content.FindFirst<TabHost>();
				if (host == null)
					throw new InvalidOperationException("Your content must have a TabHost");
				host.Owner = this;
				return host;
			}
		}

		Activity CurrentTabActivity
		{
			get
			{
				TabHost host = Content == null ? null : Content.FindFirst<TabHost>();
				return host == null ? null : host.CurrentActivity;
			}
		}

		internal override void PerformResume()
		{
			base.PerformResume();
			if (CurrentTabActivity != null)
				CurrentTabActivity.PerformResume();
		}

		internal override void PerformPause()
		{
			if (CurrentTabActivity != null)
				CurrentTabActivity.PerformPause();
			base.PerformPause();
		}

		internal override void PerformStop()
		{
			if (CurrentTabActivity != null)
				CurrentTabActivity.PerformStop();
			base.PerformStop();
		}
	}

	public abstract class Service : Context
	{
		public abstract IBinder OnBind(Intent intent);
		public virtual void OnCreate() { }
		public virtual void OnStart(Intent intent, int startId) { }
		public virtual void OnDestroy() { }
	}

	/// <summary>Show() prints the dialog and leaves it open until the host presses a button or an item.</summary>
	public class AlertDialog
	{
		string _title;
		string _message;
		string[] _items;
		EventHandler<DialogClickEventArgs> _itemHandler;
		string _positiveText;
		EventHandler<DialogClickEventArgs> _positiveHandler;

		internal string Title { get { return _title; } }

		public void Show()
		{
			Console.WriteLine("Dialog: " + _title);
			if (!string.IsNullOrEmpty(_message))
				Console.WriteLine("  " + _message);
			for (int i = 0; _items != null && i < _items.Length; i++)
				Console.WriteLine("  " + i + ": " + _items[i]);
			if (_positiveText != null)
				Console.WriteLine("  [" + _positiveText + "]");
			Device.Dialogs.Add(this);
		}

		/// <summary>Presses the positive button; false where the dialog has none.</summary>
		internal bool PressPositive()
		{
			if (_positiveHandler == null)
				return false;
			Device.Dialogs.Remove(this);
			_positiveHandler(this, new DialogClickEventArgs(-1));
			return true;
		}

		/// <summary>Picks item n; false where the dialog has no such item.</summary>
		internal bool Choose(int which)
		{
			if (_items == null || which < 0 || which >= _items.Length)
				return false;
			Device.Dialogs.Remove(this);
			_itemHandler(this, new DialogClickEventArgs(which));
			return true;
		}

		public class Builder
		{
			readonly AlertDialog _dialog = new AlertDialog();

			/// <summary>
			/// The context is ignored here, while Android's builder takes its theme and resources
			/// from it.
			/// </summary>
			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				_dialog._title = title;
				return this;
			}

			public Builder SetTitle(int titleId)
			{
				_dialog._title = Device.GetString(titleId);
				return this;
			}

			public Builder SetMessage(string message)
			{
				_dialog._message = message;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog._positiveText = text;
				_dialog._positiveHandler = handler;
				return this;
			}

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				_dialog._items = items;
				_dialog._itemHandler = handler;
				return this;
			}

			public AlertDialog Create()
			{
				// Every Create or Show on one builder returns the same dialog object, unlike
				// Android, where each create builds a new dialog.
				return _dialog;
			}

			public AlertDialog Show()
			{
				_dialog.Show();
				return _dialog;
			}
		}
	}
}
