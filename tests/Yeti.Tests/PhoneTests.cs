/*
 * Drives the Android screens through Phone's host commands and reads back the printed screens and
 * dialogs. The tests cover start-up and sign-in, the demo account's challenges, starting a
 * challenge and each refusal, step counting from accelerometer samples, the settings list and the
 * demo sensitivity sliders. The demo account needs no back end, and one test signs it in offline.
 */
using System;
using LorriNor.Core;
using Xunit;

namespace Yeti.Tests
{
    /// <summary>The Android front end, driven through the stand-in host as a person would.</summary>
    public class PhoneTests
    {
        const string Demo = "<demo-password>";

        [Fact]
        public void StartShowsSignInAndASignedInUserGoesStraightToTheTabs()
        {
            using (Phone phone = new Phone())
            {
                Assert.Contains("== LoginActivity ==", phone.Do("screen"));
                phone.SignIn("norteno", Demo);

                // Starting the host again while the user is still signed in skips the sign-in
                // screen.
                AndroidHost.Host.Start(typeof(Yeti.Android.SplashActivity).Assembly);
                Assert.Contains("== YetiTabWidget ==", phone.Do("screen"));
            }
        }

        [Fact]
        public void TheDemoAccountSignsInOfflineAndGetsThreeChallenges()
        {
            using (Phone phone = new Phone(backEnd: false))
            {
                phone.SignIn("norteno", Demo);
                string screen = phone.Do("screen");
                // The asterisk marks the selected tab, and the motion service is already running
                // after sign-in.
                Assert.Contains("tabs: 0 Steps*  1 Challenges  2 Settings", screen);
                Assert.Contains("services: MotionDroidService", screen);

                screen = phone.Do("tab 1", "screen");
                // Row 0 shows the start and end dates, the name and the target in steps. The
                // demo's Walk in the World runs from yesterday to five years ahead.
                Assert.Contains("row 0: " + DateTime.Now.AddDays(-1).ToString("dd MMM yyyy") + " - " + DateTime.Now.AddYears(5).ToString("dd MMM yyyy") + " | Walk in the World | 2247 Steps", screen);
                Assert.Contains("| Walk in the Mountains |", screen);
                Assert.Contains("| Walk in the Dales |", screen);
            }
        }

        [Fact]
        public void ATapStartsAChallengeAndTheStepsTabShowsIt()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn("norteno", Demo);
                // Settings row 0 switches Phone's default kilometres to miles, which is why the
                // labels below read Miles and Mph.
                Assert.Contains("tabs: 0 Steps  1 Challenges  2 Settings*", phone.Do("tab 2", "item ListViewSettings 0", "screen"));
                phone.Do("tab 1", "item ListViewChallenges 2");

                // Starting a challenge moves the app to the Steps tab. The screen is polled until
                // the label shows the started challenge.
                string screen = phone.WaitFor("LabelChallengeValue TextView \"Walk in the Dales\"", screen: true);
                Assert.Contains("tabs: 0 Steps*", screen);
                Assert.Contains("LabelTotalStepsValue TextView \"2247 Steps\"", screen);
                Assert.Contains("LabelStepsValue TextView \"0\"", screen);
                Assert.Contains("LabelDistanceValue TextView \"0 Miles\"", screen);
                Assert.Contains("LabelProgressValue TextView \"0 %\"", screen);
                Assert.Contains("LabelSpeedValue TextView \"0 Mph\"", screen);
                // The duration only has to have begun counting, so any second from 0 to 9 passes.
                Assert.Matches("LabelDurationValue TextView \"00:00:0[0-9]\"", screen);
            }
        }

        [Fact]
        public void EachRefusalToStartShowsItsAlert()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn("norteno", Demo);
                // The assertions below expect these three as rows 0 to 2: one completed today, one
                // starting in three days and one that ended three days ago. The demo's three
                // challenges follow as rows 3 to 5.
                Challenge.CreateNew(-6, "Done", "", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), 1, "norteno").Save();
                Challenge done = Challenge.Find("norteno", -6);
                // DateCompleted is set on a stored copy and saved again, so the list reads it back
                // from the database.
                done.DateCompleted = DateTime.Now;
                done.Save();
                Challenge.CreateNew(-5, "Later", "", DateTime.Now.AddDays(3), DateTime.Now.AddDays(9), 1, "norteno").Save();
                Challenge.CreateNew(-4, "Gone", "", DateTime.Now.AddDays(-9), DateTime.Now.AddDays(-3), 1, "norteno").Save();
                phone.Do("tab 1");

                Assert.Contains("Challenge already completed on " + DateTime.Now.ToString("dd MMM yyyy"), phone.Do("item ListViewChallenges 0", "ok"));
                Assert.Contains("Challenge does not start until " + DateTime.Now.AddDays(3).ToString("dd MMM yyyy"), phone.Do("item ListViewChallenges 1", "ok"));
                Assert.Contains("Challenge has expired on " + DateTime.Now.AddDays(-3).ToString("dd MMM yyyy"), phone.Do("item ListViewChallenges 2", "ok"));

                // Starting row 5 moves the app to the Steps tab, so tab 1 returns to the list. The
                // refusals for the started challenge and for another one are then checked.
                phone.Do("item ListViewChallenges 5", "tab 1");
                Assert.Contains("Challenge already started on " + DateTime.Now.ToString("dd MMM yyyy"), phone.Do("item ListViewChallenges 5", "ok"));
                Assert.Contains("There is already a challenge in progress.", phone.Do("item ListViewChallenges 4", "ok"));
            }
        }

        [Fact]
        public void AccelerometerSamplesAddStepsToTheCurrentChallengeUntilItExpires()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn("norteno", Demo);
                phone.Do("tab 1", "item ListViewChallenges 0");
                // The first sample never counts and each later turn counts. The 250 ms waits keep
                // the third and fourth samples clear of the step before them, giving 3.
                phone.Do("shake 0 1 0", "shake 1 0 0", "wait 250", "shake 0 1 0", "wait 250", "shake 1 0 0");
                Assert.Equal(3, Challenge.GetCurrentChallengeForUser("norteno").Steps);
                phone.WaitFor("LabelStepsValue TextView \"3\"", screen: true);

                Challenge current = Challenge.GetCurrentChallengeForUser("norteno");
                current.Ends = DateTime.Now.AddSeconds(-1);
                current.Save();
                // The wait clears the gap after the last step, so this turn would count if the
                // challenge were still open. With Ends in the past it adds nothing.
                phone.Do("wait 250", "shake 0 1 0");
                Assert.Equal(3, Challenge.GetCurrentChallengeForUser("norteno").Steps);
            }
        }

        [Fact]
        public void TheSettingsTabTogglesUnitsAndSyncSetsTheIntervalAndSignsOut()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn("norteno", Demo);
                string screen = phone.Do("tab 2", "screen");
                Assert.Contains("row 0: Miles / Kilometers | Kilometers", screen);
                Assert.Contains("row 1: Auto / Manual Sync | Manual", screen);
                // The Update Interval row appears only while auto sync is on.
                Assert.DoesNotContain("row 2:", screen);

                screen = phone.Do("item ListViewSettings 0", "item ListViewSettings 1", "screen");
                Assert.True(Settings.Shared.IsMiles);
                Assert.True(Settings.Shared.IsAutoSync);
                Assert.Contains("row 0: Miles / Kilometers | Miles", screen);
                Assert.Contains("row 2: Update Interval | 5 Minutes", screen);

                // Carriage returns are stripped so the dialog text compares the same whatever the
                // line endings.
                Assert.Contains("Dialog: Update Interval\n  0: 1 Minute", phone.Do("item ListViewSettings 2").Replace("\r", ""));
                // Option 4 of the interval dialog is 1 Hour, stored as 60 minutes.
                Assert.Contains("row 2: Update Interval | 1 Hour", phone.Do("choose 4", "screen"));
                Assert.Equal(60, Settings.Shared.UpdateInterval);

                Assert.DoesNotContain("row 2:", phone.Do("item ListViewSettings 1", "screen"));
                Assert.False(Settings.Shared.IsAutoSync);

                screen = phone.Do("click SignOutButton", "screen");
                Assert.Contains("== LoginActivity ==", screen);
                // Signing out leaves no service running.
                Assert.Contains("services: \n", screen.Replace("\r", ""));
                Assert.Null(Security.GetCurrentSignedInUser());
            }
        }

        [Fact]
        public void LettingGoOfTheDemoSliderStoresItsSensitivity()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn("norteno", Demo);
                // The sensitivity controls are visible for the demo account.
                Assert.Contains("SensitivityLayout RelativeLayout Visible", phone.Do("screen"));
                string screen = phone.Do("seek SensitivitySlider 55", "seek SensitivitySliderIOS 91", "screen");
                // Slider positions 55 and 91 are stored as 0.55 and 0.91 without pressing Apply,
                // and the motion service keeps running.
                Assert.Equal(0.55f, Settings.Shared.AndroidSensitivity);
                Assert.Equal(0.91f, Settings.Shared.IOSSensitivity);
                Assert.Contains("LabelSensitivityValue TextView \"0.55\"", screen);
                Assert.Contains("services: MotionDroidService", screen);
            }
        }
    }
}
