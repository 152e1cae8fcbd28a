/*
 * Settings tab. UpdateTable rebuilds the rows from Settings.Shared each time and installs a new
 * adapter. A tap goes to HandleSettingChange, which uses the row key to toggle the distance unit,
 * toggle the sync mode or open the update-interval picker, and then rebuilds. The interval row
 * only exists while auto sync is on. The picker works from two parallel lists, so the index the
 * dialog returns maps back to a minute value. The sign-out button signs the user out, stops the
 * motion service and opens the login screen.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;

using LorriNor.Core;

namespace Yeti.Android
{
    [Activity (Label = "Settings", ScreenOrientation=ScreenOrientation.Portrait)]			
    public class SettingActivity:Activity
    {
        ListView _listView;

        /// <summary>
        /// Row keys 0, 1 and 2 select the action in HandleSettingChange. Rows are added in key
        /// order, so a row's position equals its key.
        /// </summary>
        List<TableItem> _tableItems;

        /// <summary>
        /// LeftText holds the interval in minutes as a string, and RightText holds the label the
        /// user sees.
        /// </summary>
        List<TableItem> _pickerItems;
        /// <summary>
        /// Labels are kept in the same order as _pickerItems, so the dialog's Which index selects
        /// the matching item.
        /// </summary>
        List<string> _pickerItemText;
        
        
        protected override void OnCreate (Bundle bundle)
        {
            base.OnCreate (bundle);
            SetContentView (Resource.Layout.Setting);
            _listView = FindViewById<ListView> (Resource.Id.ListViewSettings);
            _listView.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs e) {
                HandleSettingChange(e.Position);
            };
            
            // Create Update Interval Picker Items
            _pickerItems = new List<TableItem> ();
            _pickerItems.Add (new TableItem (0, "1", "1 Minute"));
            _pickerItems.Add (new TableItem (1, "5", "5 Minutes"));
            _pickerItems.Add (new TableItem (2, "10", "10 Minutes"));
            _pickerItems.Add (new TableItem (3, "30", "30 Minutes"));
            _pickerItems.Add (new TableItem (4, "60", "1 Hour"));
            // Choosing "1 Day" yields LeftText "1440", which is stored as an UpdateInterval of
            // 1440 (minutes in a day).
            _pickerItems.Add (new TableItem (5, "1440", "1 Day"));
            _pickerItems.Add (new TableItem (6, "4320", "3 Days"));
            _pickerItemText = _pickerItems.Select (d => d.RightText).ToList ();
            
            // Add Log Out Button Click event
            Button logoutButton = FindViewById<Button>(Resource.Id.SignOutButton);
            logoutButton.Click += delegate {
                // Sign-out happens before the service is stopped and the login screen is opened.
                Security.SignOutCurrentSignedInUser();
                StopService (new global::Android.Content.Intent (this, typeof(MotionDroidService)));
                StartActivity (typeof(LoginActivity));
            };
            
            UpdateTable();
        }
        
        void DisplayListAlert ()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder (this);
            builder.SetTitle (Resource.String.UpdateIntervalPrompt);
            builder.SetItems (_pickerItemText.ToArray (), delegate(object sender, DialogClickEventArgs args) {
                TableItem item = _pickerItems.ElementAt (args.Which);
                Settings.Shared.UpdateInterval = Convert.ToInt32(item.LeftText);
                // The picker callback runs after the user chooses an entry, so it refreshes the
                // rows again to show the new interval.
                UpdateTable ();
            });
            builder.Show ();
        }
        
        void UpdateTable ()
        {
            // Create Settings Items
            _tableItems = new List<TableItem> ();
            _tableItems.Add (new TableItem (0, "Miles / Kilometers", Settings.Shared.GetDistanceUnitString ()));
            _tableItems.Add (new TableItem (1, "Auto / Manual Sync", Settings.Shared.GetSyncModeString ()));
            // When auto sync is off this row is left out, so only positions 0 and 1 exist.
            if (Settings.Shared.IsAutoSync) {
                _tableItems.Add (new TableItem (2, "Update Interval", Settings.Shared.GetUpdateIntervalString ()));
            }
            _listView.Adapter = new SettingAdapter (this, _tableItems);
        }
                    
        void HandleSettingChange (int position)
        {
            TableItem tableItem = _tableItems.ElementAt (position);
            if (tableItem.Key.Equals (0)) {
                // The toggle is decided by the displayed text. Any value other than exactly
                // "Miles" is treated as kilometers and switches to miles.
                if (tableItem.RightText.Equals ("Miles")) {
                    tableItem.RightText = "Kilometers";
                    Settings.Shared.IsMiles = false;
                } else {
                    tableItem.RightText = "Miles";
                    Settings.Shared.IsMiles = true;
                }
            }
            if (tableItem.Key.Equals (1)) {
                // Likewise, any value other than exactly "Auto" switches the sync mode to auto.
                if (tableItem.RightText.Equals ("Auto")) {
                    tableItem.RightText = "Manual";
                    Settings.Shared.IsAutoSync = false;
                } else {
                    tableItem.RightText = "Auto";
                    Settings.Shared.IsAutoSync = true;
                }
            }
            if (tableItem.Key.Equals (2)) {
                // The dialog is non-blocking: the UpdateTable call below runs immediately, before
                // an interval has been chosen.
                DisplayListAlert ();
            }
            // The edited TableItem is discarded here, because the rows are rebuilt from
            // Settings.Shared.
            UpdateTable ();
        }
    }
}
