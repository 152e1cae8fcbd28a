// Stand-in for Android.Views and Android.Widget of Xamarin's Mono.Android: only the members the
// app calls. Views come from the app's layout files through Device.Inflate.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using AndroidHost;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4
	}

	public class View
	{
		public int Id { get; set; }
		public ViewStates Visibility { get; set; }

		/// <summary>A disabled view takes no clicks.</summary>
		public bool Enabled { get; set; } = true;

		public event EventHandler Click;

		/// <summary>Null where no view in this tree has the id, as on Android.</summary>
		public T FindViewById<T>(int id) where T : View
		{
			return (T)Find(v => v.Id == id);
		}

		internal T FindFirst<T>() where T : View
		{
			return (T)Find(v => v is T);
		}

		internal virtual View Find(Predicate<View> match)
		{
			return match(this) ? this : null;
		}

		internal bool PerformClick()
		{
			if (!Enabled || Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}
	}

	public class ViewGroup : View
	{
		internal readonly List<View> Children = new List<View>();

		internal void AddView(View child)
		{
			Children.Add(child);
		}

		internal override View Find(Predicate<View> match)
		{
			if (match(this))
				return this;
			foreach (View child in Children)
			{
				View found = child.Find(match);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	public class LayoutInflater
	{
		/// <summary>With a root, the new view is added to it and the root is returned, as on Android.</summary>
		public View Inflate(int resource, ViewGroup root)
		{
			View view = Device.Inflate(resource);
			if (root == null)
				return view;
			root.AddView(view);
			return root;
		}
	}
}

namespace Android.Widget
{
	public class TextView : View
	{
		public string Text { get; set; } = string.Empty;

		public void SetTypeface(Typeface tf, TypefaceStyle style)
		{
		}
	}

	public class EditText : TextView
	{
	}

	public class Button : TextView
	{
	}

	public class LinearLayout : ViewGroup
	{
	}

	public class RelativeLayout : ViewGroup
	{
	}

	public class SeekBar : View
	{
		int _progress;

		/// <summary>Kept between 0 and the bar's maximum of 100, as on Android.</summary>
		public int Progress
		{
			get { return _progress; }
			set { _progress = Math.Max(0, Math.Min(100, value)); }
		}

		public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

		/// <summary>The finger moved the bar to progress and lifted.</summary>
		internal void Drag(int progress)
		{
			Progress = progress;
			if (StopTrackingTouch != null)
				StopTrackingTouch(this, new StopTrackingTouchEventArgs(this));
		}

		public class StopTrackingTouchEventArgs : EventArgs
		{
			public StopTrackingTouchEventArgs(SeekBar seekBar)
			{
				SeekBar = seekBar;
			}

			public SeekBar SeekBar { get; private set; }
		}
	}

	public class AdapterView : ViewGroup
	{
		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(int position)
			{
				Position = position;
			}

			public int Position { get; private set; }
		}
	}

	/// <summary>Its rows are the adapter's GetView results.</summary>
	public class ListView : AdapterView
	{
		public BaseAdapter Adapter { get; set; }

		public event EventHandler<ItemClickEventArgs> ItemClick;

		internal IEnumerable<View> Rows()
		{
			for (int i = 0; Adapter != null && i < Adapter.Count; i++)
				yield return Adapter.GetView(i, null, this);
		}

		internal bool PerformItemClick(int position)
		{
			if (Adapter == null || position < 0 || position >= Adapter.Count)
				return false;
			if (ItemClick != null)
				ItemClick(this, new ItemClickEventArgs(position));
			return true;
		}
	}

	public abstract class BaseAdapter
	{
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public class TabHost : ViewGroup
	{
		readonly List<TabSpec> _tabs = new List<TabSpec>();
		int _current = -1;

		internal TabActivity Owner { get; set; }
		internal IList<TabSpec> Tabs { get { return _tabs; } }

		internal Activity CurrentActivity
		{
			get { return _current < 0 ? null : _tabs[_current].Activity; }
		}

		public TabSpec NewTabSpec(string tag)
		{
			return new TabSpec();
		}

		/// <summary>The first tab added is shown at once.</summary>
		public void AddTab(TabSpec tabSpec)
		{
			_tabs.Add(tabSpec);
			if (_current < 0)
				Show(0);
		}

		/// <summary>Pauses the shown tab's activity and resumes, first creating, the chosen one.</summary>
		public int CurrentTab
		{
			get { return _current; }
			set
			{
				if (value == _current || value < 0 || value >= _tabs.Count)
					return;
				if (CurrentActivity != null)
					CurrentActivity.PerformPause();
				Show(value);
			}
		}

		void Show(int index)
		{
			_current = index;
			TabSpec spec = _tabs[index];
			if (spec.Activity == null)
			{
				spec.Activity = (Activity)Activator.CreateInstance(spec.Content.Component);
				spec.Activity.Parent = Owner;
				spec.Activity.PerformCreate();
			}
			if (Owner != null && Owner.IsResumed)
				spec.Activity.PerformResume();
		}

		public class TabSpec
		{
			internal TabSpec()
			{
			}

			internal string Label { get; private set; }
			internal Intent Content { get; private set; }
			internal Activity Activity { get; set; }

			public TabSpec SetIndicator(string label, Android.Graphics.Drawables.Drawable icon)
			{
				Label = label;
				return this;
			}

			public TabSpec SetContent(Intent intent)
			{
				Content = intent;
				return this;
			}
		}
	}
}
