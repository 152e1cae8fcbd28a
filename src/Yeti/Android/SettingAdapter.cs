/*
 * Binds a sequence of TableItem entries to an Android list, drawing each as a row with left and
 * right text from the SettingRow layout. The adapter reuses recycled row views and uses positions
 * as item ids. TableItem is a plain holder for a key and the two texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Yeti.Android
{
	public class SettingAdapter : BaseAdapter<TableItem>
	{
		readonly IEnumerable<TableItem> _tableItems;
		readonly Activity _context;
		
		public SettingAdapter (Activity context, IEnumerable<TableItem> tableItems)
		{
			_context = context;
			_tableItems = tableItems;
		}
		
		public override int Count
		{
			get { return _tableItems.Count(); }
		}
		
		public override TableItem this[int position]
		{
			get { return _tableItems.ElementAt(position); }
		}
		
		public override long GetItemId (int position)
		{
			// Ids are positions, so TableItem.Key is not used by this adapter.
			return position;
		}
		
		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			TableItem tableItem = _tableItems.ElementAt(position);
			View view = convertView;
			// A recycled row view is reused when supplied. Otherwise the SettingRow layout is
			// inflated.
			if(view == null)
				view = _context.LayoutInflater.Inflate(Resource.Layout.SettingRow, null);
			view.FindViewById<TextView>(Resource.Id.LabelSettingLeft).Text = tableItem.LeftText;
			view.FindViewById<TextView>(Resource.Id.LabelSettingRight).Text = tableItem.RightText;
			return view;
		}
	}
	
	/// <summary>
	/// The key is an integer that callers can use to tell rows apart. LeftText and RightText are
	/// the two labels that SettingAdapter shows.
	/// </summary>
	public class TableItem
	{
		int _key;
		string _leftText;
		string _rightText;
		
		public int Key 
		{ 
			get { return _key; } 
			set { _key = value; } 
		}
		
		public string LeftText 
		{ 
			get { return _leftText; } 
			set { _leftText = value; } 
		}
		
		public string RightText 
		{ 
			get { return _rightText; } 
			set { _rightText = value; } 
		}

		public TableItem(int key, string leftText, string rightText)
		{
			this.Key = key;
			this.LeftText = leftText;
			this.RightText = rightText;
		}
	}
}
