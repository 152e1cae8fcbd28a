/*
 * Lists the signed-in user's challenges and starts one when its row is tapped. UpdateTable reloads
 * the list from Challenge.AllChallengesForUser on create and again on every resume. It keeps the
 * sequence in _challenges so a click position can be mapped back to a challenge. A successful
 * Challenge.Start makes the hosting tab widget show its first tab; any other result is explained
 * in an alert. When no authenticated user is signed in, the login screen is opened instead of
 * loading data.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using LorriNor.Core;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Views;

namespace Yeti.Android
{
    [Activity (Label = "Challenges", ScreenOrientation=ScreenOrientation.Portrait)]			
    public class ChallengeActivity:Activity
    {
        ListView _listView;
        TextView _textView;

        /// <summary>
        /// The same sequence is handed to the adapter, so list positions and indexes into this
        /// sequence line up; HandleChallengeStart relies on that.
        /// </summary>
        IEnumerable<Challenge> _challenges;
        
        protected override void OnCreate (Bundle bundle)
        {
            base.OnCreate (bundle);
            SetContentView (Resource.Layout.Challenge);
            _textView = FindViewById<TextView> (Resource.Id.LabelNoChallenges);
            _listView = FindViewById<ListView> (Resource.Id.ListViewChallenges);
            // The clicked row position is passed through unchanged and used as an index into
            // _challenges.
            _listView.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs e) {
                HandleChallengeStart(e.Position);
            };
            
            UpdateTable();
        }

        protected override void OnResume ()
        {
            // Reloading before base.OnResume means that coming back to this tab shows current
            // challenge data and checks the sign-in state again.
            UpdateTable();
            base.OnResume ();
        }
        
        void HandleChallengeStart (int position)
        {
            // ElementAt re-enumerates the stored sequence; position 2 yields the third challenge
            // shown.
            Challenge challenge = _challenges.ElementAt (position);
            User currentUser = Security.GetCurrentSignedInUser ();
            // Without a signed-in user the tap does nothing and shows no message.
            if (currentUser != null) 
            {
                ChallengeStartResult result = challenge.Start ();
                if (result == ChallengeStartResult.Success) {
                    // The cast requires this activity to be hosted inside YetiTabWidget. Tab 0 is
                    // the Steps tab, because it is the first tab that widget adds.
                    YetiTabWidget parent = (YetiTabWidget)this.Parent;
                    parent.SwitchTab(0);
                }
                else
                {
                    HandleChallengeStartFailed (currentUser, challenge, result);
                }
            }
        }

        /// <summary>
        /// Turns a start result into an alert. Dates are formatted as two-digit day, abbreviated
        /// month name and four-digit year. Any result not listed falls to the default message.
        /// </summary>
        void HandleChallengeStartFailed (User currentUser, Challenge challenge, ChallengeStartResult result)
        {
            switch (result) 
            {
            case ChallengeStartResult.AlreadyStarted:
                DisplayAlert ("Cant start", "Challenge already started on " + challenge.DateStarted.ToString ("dd MMM yyyy"));
                break;
            case ChallengeStartResult.AlreadyComplete:
                DisplayAlert ("Cant start", "Challenge already completed on " + challenge.DateCompleted.ToString ("dd MMM yyyy"));
                break;
            case ChallengeStartResult.CurrentChallengeActive:
                DisplayAlert ("Cant start", "There is already a challenge in progress.");
                break;
            case ChallengeStartResult.StatusExpired:
                DisplayAlert ("Cant start", "Challenge has expired on " + challenge.Ends.ToString ("dd MMM yyyy"));
                break;
            case ChallengeStartResult.StatusPending:
                DisplayAlert ("Cant start", "Challenge does not start until " + challenge.Starts.ToString ("dd MMM yyyy"));
                break;
            case ChallengeStartResult.Success:
                DisplayAlert ("Challenge Started", challenge.Name + " has started");
                break;
            default:
                DisplayAlert ("Cant start", "Failed to start for unknown reason.");
                break;
            }
        }

        void UpdateTable ()
        {
            // A null user means CheckSecurityAndGetUser has already launched the login screen, so
            // the previous list is left as it was.
            User currentUser = CheckSecurityAndGetUser ();
            if (currentUser == null) {
                return;
            }
            _challenges = Challenge.AllChallengesForUser (currentUser.Username);
            // An empty sequence shows the placeholder label and, further down, hides the list;
            // otherwise the label is cleared.
            if (_challenges.Count () == 0) {
                _textView.Text = "No Challenges Available";
            } else {
                _textView.Text = string.Empty;
                
            }
            // A new adapter is built on every refresh, so rows always reflect the freshly loaded
            // sequence.
            _listView.Adapter = new ChallengeAdapter (this, _challenges);
            if (_challenges.Count () > 0) {
                _listView.Visibility = ViewStates.Visible;
            } else {
                // Invisible hides the list but keeps its layout space.
                _listView.Visibility = ViewStates.Invisible;
            }
        }

        void DisplayAlert (string title, string message)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder (this);
            builder.SetTitle (title);
            builder.SetMessage (message);
            // The button has an empty handler; pressing it only dismisses the dialog.
            builder.SetPositiveButton ("OK", (d, e) => { });
            builder.Show ();
        }

        /// <summary>
        /// Returns the user only if one is signed in and IsAuthenticated is true. In both other
        /// cases it starts LoginActivity and returns null, and callers must stop.
        /// </summary>
        User CheckSecurityAndGetUser ()
        {
            User user = Security.GetCurrentSignedInUser ();
            if (user == null)
            {
                StartActivity (typeof(LoginActivity));
                return null;
            }
            if (!user.IsAuthenticated) {
                StartActivity (typeof(LoginActivity));
                return null;
            }
            return user;
        }
    }
}
