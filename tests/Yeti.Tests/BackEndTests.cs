/*
 * Drives the app through Phone against the in-process server, then checks both what the app shows
 * and what the server holds afterwards. The tests cover signing in, failed sign-ins, syncing
 * steps, a session the server has dropped, sensitivity settings and signing out. Each test opens a
 * fresh Phone, so it starts from an empty database with its own server. Several tests then query
 * the server directly, through ActiveChallengeStatus or WebService, to confirm that a session is
 * live or gone.
 */
using System.Collections.Generic;
using LorriNor.Core;
using Xunit;

namespace Yeti.Tests
{
    /// <summary>What the app asks of the back end, tested against the stand-in server in-process.</summary>
    public class BackEndTests
    {
        const string Walker = "walker@example.com";
        const string WalkerPassword = "stride-on";

        /// <summary>
        /// Asks for the active challenge with the given session key on a new RestService. The
        /// status is Success while the key is live and Forbidden once the session has been ended,
        /// as the sign-in and sign-out tests expect. Callers use it inside a Phone block so that a
        /// server is running.
        /// </summary>
        static StatusCode ActiveChallengeStatus(string sessionKey)
        {
            RestService service = new RestService(Settings.Shared.Endpoint);
            return service.GetRequest("challenge/active", new Dictionary<string, string> { { "session_key", sessionKey } }).StatusCode;
        }

        [Fact]
        public void AnOrdinaryAccountSignsInThroughTheBackEndAndKeepsItsSessionKey()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn(Walker, WalkerPassword);
                Assert.Contains("== YetiTabWidget ==", phone.Do("screen"));
                User user = User.Find(Walker);
                Assert.True(user.IsAuthenticated);
                Assert.Equal(StatusCode.Success, ActiveChallengeStatus(user.SessionKey));
            }
        }

        [Fact]
        public void AWrongPasswordOrNoBackEndShowsItsAlert()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn(Walker, "wrong");
                Assert.Contains("Dialog: Incorrect email or password", phone.Printed);
                Assert.Contains("== LoginActivity ==", phone.Do("ok", "screen"));
                // A refused sign-in stores no user record locally.
                Assert.Null(User.Find(Walker));
            }
            // With backEnd false no server listens on the proxy port, so the request fails and the
            // network alert appears instead.
            using (Phone phone = new Phone(backEnd: false))
            {
                phone.SignIn(Walker, WalkerPassword);
                Assert.Contains("Dialog: Network Connection", phone.Printed);
            }
        }

        [Fact]
        public void SyncSubmitsTheCurrentChallengesStepsAndStoresTheOpenChallenge()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn(Walker, WalkerPassword);
                // Output is measured from this point so that WaitFor ignores anything printed
                // before this click.
                int from = phone.Printed.Length;
                phone.Do("click SyncButton");
                phone.WaitFor("Sync Was Successfull. 0 Steps contributed.", from);
                Challenge stored = Challenge.Find(Walker, 101);
                Assert.Equal("Coast to Coast", stored.Name);
                Assert.Equal(5, stored.TargetDistanceInMiles);

                // Starts the first listed challenge, then feeds three samples. The first never
                // counts, the second counts, and after the 250 ms wait the third counts too,
                // giving the 2 steps the next sync reports.
                phone.Do("ok", "tab 1", "item ListViewChallenges 0", "shake 1 0 0", "shake 0 1 0", "wait 250", "shake 1 0 0");
                from = phone.Printed.Length;
                phone.Do("click SyncButton");
                phone.WaitFor("Sync Was Successfull. 2 Steps contributed.", from);
                Challenge synced = Challenge.Find(Walker, 101);
                Assert.Equal(2, synced.StepsRecorded);
                // After a successful submission the steps are kept in StepsRecorded and Steps is
                // back to 0.
                Assert.Equal(0, synced.Steps);
            }
        }

        [Fact]
        public void ASyncWithASessionTheServerNoLongerKnowsSignsTheUserOut()
        {
            // The server refuses the session with 403 when the sync fetches the open challenge, or
            // first when it submits the steps of a challenge in progress.
            foreach (bool inProgress in new[] { false, true })
                using (Phone phone = new Phone())
                {
                    phone.SignIn(Walker, WalkerPassword);
                    if (inProgress)
                    {
                        phone.Do("click SyncButton");
                        phone.WaitFor("Sync Was Successfull.");
                        phone.Do("ok", "tab 1", "item ListViewChallenges 0");
                    }
                    // Ends the session on the server only; the app still holds the key until its
                    // next sync is refused.
                    WebService.SignOut(User.Find(Walker).SessionKey);
                    int from = phone.Printed.Length;
                    phone.Do("click SyncButton");
                    phone.WaitFor("Dialog: Incorrect email or password", from);
                    Assert.False(User.Find(Walker).IsAuthenticated);
                }
        }

        [Fact]
        public void TheTabsStoreTheServicesSensitivitiesAndTheDemoAccountAppliesNewOnes()
        {
            using (Phone phone = new Phone())
            {
                // Local values are set before sign-in so the assertions below show the demo
                // sign-in replaced them with the server's 0.76 and 0.84.
                Settings.Shared.AndroidSensitivity = 0.1f;
                Settings.Shared.IOSSensitivity = 0.2f;
                phone.SignIn("norteno", "<demo-password>");
                Assert.Equal(0.76f, Settings.Shared.AndroidSensitivity);
                Assert.Equal(0.84f, Settings.Shared.IOSSensitivity);

                // Slider positions 55 and 91 become 0.55 and 0.91, which the server must then
                // report back.
                Assert.Contains("Dialog: Success", phone.Do("seek SensitivitySlider 55", "seek SensitivitySliderIOS 91", "click ApplySensitivity"));
                // The credentials go in the body, not in the path.
                Assert.Contains("POST yeti.example/yetiservice.svc/settings -> 200", phone.Printed);
                WebService.SensitivityResult served = WebService.GetSensitivity();
                Assert.Equal(0.55f, served.Data.AndroidSensitivity);
                Assert.Equal(0.91f, served.Data.IOSSensitivity);
            }
            using (Phone phone = new Phone(backEnd: false))
            {
                phone.SignIn("norteno", "<demo-password>");
                // Without a server the apply is refused with the failure alert.
                Assert.Contains("Dialog: Failed", phone.Do("click ApplySensitivity"));
            }
        }

        [Fact]
        public void SignOutEndsTheSessionOnTheServer()
        {
            using (Phone phone = new Phone())
            {
                phone.SignIn(Walker, WalkerPassword);
                string sessionKey = User.Find(Walker).SessionKey;
                phone.Do("tab 2", "click SignOutButton");
                // The key read before signing out is now refused, which shows sign-out reached the
                // server and did not just clear local state.
                Assert.Equal(StatusCode.Forbidden, ActiveChallengeStatus(sessionKey));
            }
        }
    }
}
