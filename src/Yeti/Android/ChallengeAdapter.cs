/*
 * Binds a sequence of challenges to an Android list. Each row shows a challenge's date range, name
 * and target step count, inflated from the ChallengeRow layout. The sequence is stored as given
 * and is enumerated on each Count or item access.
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

using LorriNor.Core;

namespace Yeti.Android
{
    public class ChallengeAdapter : BaseAdapter<Challenge>
    {
        IEnumerable<Challenge> _challenges;
        Activity _context;

        public ChallengeAdapter(Activity context, IEnumerable<Challenge> challenges)
        {
            _context = context;
            _challenges = challenges;
        }

        public override Challenge this[int position]
        {
            // ElementAt on an IEnumerable may walk the sequence from the start on each access,
            // unless the object behind it supports indexing.
            get { return _challenges.ElementAt(position); }
        }

        public override int Count
        {
            get { return _challenges.Count(); }
        }

        public override long GetItemId(int position)
        {
            // Item ids are simply list positions.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Challenge challenge = _challenges.ElementAt(position);
            View view = convertView;
            // A recycled row view is reused when the list supplies one. Otherwise a new row is
            // inflated.
            if (view == null)
                view = _context.LayoutInflater.Inflate(Resource.Layout.ChallengeRow, null);
            view.FindViewById<TextView>(Resource.Id.LabelChallengeDates).Text = challenge.GetStartEndString();
            view.FindViewById<TextView>(Resource.Id.LabelChallengeName).Text = challenge.Name;            
			// TargetSteps is recomputed from the challenge's target distance each time a row is
			// drawn.
			view.FindViewById<TextView>(Resource.Id.LabelChallengeSteps).Text = challenge.TargetSteps + " Steps";
            return view;
        }
    }
}
