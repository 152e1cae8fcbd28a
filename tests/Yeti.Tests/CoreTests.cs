/*
 * Tests the core library without the app: challenge status, starting challenges and step counting
 * against the local database, the step detector's timing, RestService's failure codes, and the
 * initial database schema. Parallel runs are disabled for the whole assembly because these tests
 * and the Phone-based ones share one database and process-wide state such as the console and the
 * default web proxy.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LorriNor.Core;
using LorriNor.Core.Services.Pedometer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yeti.Tests
{
    public class ChallengeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test here begins from a deleted
        /// database.
        /// </summary>
        public ChallengeTests()
        {
            Database.Delete();
        }

        /// <summary>
        /// Creates a challenge whose window runs from yesterday to tomorrow, so it is active now,
        /// with a 1-mile target.
        /// </summary>
        static Challenge Open(int id, string username)
        {
            return Challenge.CreateNew(id, "Walk " + id, "Desc", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), 1, username);
        }

        [Fact]
        public void GetStatusMovesPendingToActiveInsideItsWindowAndExpiresAfterEnds()
        {
            Assert.Equal("Active", Open(1, "amy").GetStatus());
            Assert.Equal("Pending", Challenge.CreateNew(2, "Later", "", DateTime.Now.AddDays(1), DateTime.Now.AddDays(2), 1, "amy").GetStatus());
            Assert.Equal("Expired", Challenge.CreateNew(3, "Past", "", DateTime.Now.AddDays(-2), DateTime.Now.AddSeconds(-1), 1, "amy").GetStatus());
        }

        [Fact]
        public void StartGivesEachOutcome()
        {
            Assert.Equal(ChallengeStartResult.StatusPending, Challenge.CreateNew(2, "Later", "", DateTime.Now.AddDays(1), DateTime.Now.AddDays(2), 1, "amy").Start());
            Assert.Equal(ChallengeStartResult.StatusExpired, Challenge.CreateNew(3, "Past", "", DateTime.Now.AddDays(-2), DateTime.Now.AddSeconds(-1), 1, "amy").Start());
            Challenge done = Open(4, "amy");
            done.DateCompleted = DateTime.Now;
            Assert.Equal(ChallengeStartResult.AlreadyComplete, done.Start());

            // Order matters here. After this start the same challenge reports AlreadyStarted, and
            // a second challenge for amy is refused because she already has one in progress. Bob,
            // a different user, can still start his.
            Challenge first = Open(1, "amy");
            Assert.Equal(ChallengeStartResult.Success, first.Start());
            Assert.Equal("In Progress", Challenge.Find("amy", 1).Status);
            Assert.Equal(ChallengeStartResult.AlreadyStarted, first.Start());
            Assert.Equal(ChallengeStartResult.CurrentChallengeActive, Open(5, "amy").Start());
            Assert.Equal(ChallengeStartResult.Success, Open(6, "bob").Start());
        }

        [Fact]
        public void TargetStepsComesFromTheTargetMiles()
        {
            Challenge challenge = Open(1, "amy");
            challenge.TargetDistanceInMiles = 5;
            // 11238 steps for 5 miles works out to about 2247.6 steps per mile.
            Assert.Equal(11238, challenge.TargetSteps);
        }

        [Fact]
        public void AddStepCompletesAChallengeOnTheStepThatReachesTheTarget()
        {
            Challenge challenge = Open(1, "amy");
            challenge.Start();
            // Two steps short of the target. The first AddStep leaves the challenge one short and
            // still in progress. The second reaches the target, completes the challenge, stamps
            // DateCompleted and leaves the user with no current challenge.
            challenge.Steps = challenge.TargetSteps - 2;
            challenge.AddStep();
            Assert.Equal("In Progress", Challenge.Find("amy", 1).Status);

            challenge.AddStep();
            Challenge stored = Challenge.Find("amy", 1);
            Assert.Equal("Complete", stored.Status);
            Assert.NotEqual(DateTime.MinValue, stored.DateCompleted);
            Assert.Equal("Complete", stored.GetStatus());
            Assert.Equal(stored.TargetSteps, stored.Steps);
            Assert.Null(Challenge.GetCurrentChallengeForUser("amy"));
        }

        [Fact]
        public void DistanceAndProgressInMilesAndKilometres()
        {
            Challenge challenge = Open(1, "amy");
            challenge.Steps = 400;
            challenge.StepsRecorded = 600;
            // The expected figures count Steps and StepsRecorded together. 1000 steps against a
            // 1-mile target of about 2247.6 steps is about 0.445 miles, shown as 0.44 Miles or
            // 0.72 Kilometers, and as 44.5 % progress.
            Assert.Equal("0.44 Miles", challenge.GetDistanceTraveled(true));
            Assert.Equal("0.72 Kilometers", challenge.GetDistanceTraveled(false));
            Assert.Equal("44.5 %", challenge.GetProgress());
        }

        [Fact]
        public void SaveThenFindGivesTheSameValuesBack()
        {
            // The apostrophes in the name and description check that text values come back intact
            // after a save and load.
            Challenge challenge = Challenge.CreateNew(7, "O'Neil's walk", "It's long", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 2, 3, 4, 5, 6), 3, "amy");
            challenge.Steps = 12;
            challenge.StepsRecorded = 30;
            challenge.Save();

            Challenge found = Challenge.Find("amy", 7);
            Assert.Equal(challenge.Name, found.Name);
            Assert.Equal(challenge.Description, found.Description);
            Assert.Equal(challenge.Starts, found.Starts);
            Assert.Equal(challenge.Ends, found.Ends);
            Assert.Equal(3, found.TargetDistanceInMiles);
            Assert.Equal(12, found.Steps);
            Assert.Equal(30, found.StepsRecorded);
            Assert.Equal("Pending", found.Status);
            // Challenges are looked up by user as well as by id, so the same id under another user
            // finds nothing.
            Assert.Null(Challenge.Find("bob", 7));
        }
    }

    public class StepDetectorTests
    {
        [Fact]
        public void TheFirstSampleNeverCounts()
        {
            // With only one sample there is nothing to compare against, so neither counter moves.
            StepDetector detector = new StepDetector { Sensitivity = 1 };
            detector.AddSample(1, 0, 0);
            Assert.Equal(0, detector.Steps);
            Assert.Equal(0, detector.InvalidSteps);
        }

        [Fact]
        public void ASharpTurnCountsAStepAndAnotherWithin220MsIsInvalid()
        {
            StepDetector detector = new StepDetector { Sensitivity = 0.5 };
            int raised = 0;
            detector.StepDetected += () => raised++;

            detector.AddSample(1, 0, 0);
            // This small change from the previous sample stays below the 0.5 sensitivity and
            // counts nothing.
            detector.AddSample(1, 0.1, 0);
            Assert.Equal(0, detector.Steps);

            // A turn from the x axis to the y axis is sharp enough to count a step and raise
            // StepDetected once.
            detector.AddSample(0, 1, 0);
            Assert.Equal(1, detector.Steps);
            Assert.Equal(1, raised);

            // This turn comes straight after the counted step, inside the 220 ms the test name
            // gives, so it is recorded as invalid instead.
            detector.AddSample(1, 0, 0);
            Assert.Equal(1, detector.Steps);
            Assert.Equal(1, detector.InvalidSteps);
        }
    }

    public class RestServiceTests
    {
        [Fact]
        public void AnEmptyActionGivesBadRequest()
        {
            RestService service = new RestService("http://127.0.0.1:1/");
            Assert.Equal(StatusCode.BadRequest, service.GetRequest("").StatusCode);
            Assert.Equal(StatusCode.BadRequest, service.PostRequest(null, new Dictionary<string, string>(), ContentType.Json).StatusCode);
        }

        [Fact]
        public void ARefusedConnectionGivesNoNetwork()
        {
            // Nothing listens on the port FreePort returns, so the connection is refused and the
            // request reports NoNetwork.
            RestService service = new RestService("http://127.0.0.1:" + FreePort() + "/");
            Assert.Equal(StatusCode.NoNetwork, service.GetRequest("login").StatusCode);
        }

        /// <summary>
        /// Binds the loopback address to port 0 so the operating system picks an unused port, reads
        /// the number back and releases it for the caller. The phone and mail tests use it for
        /// their servers.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class DatabaseTests
    {
        [Fact]
        public void ANewDatabaseHasItsThreeTablesAndVersion1()
        {
            Database.Delete();
            List<string> tables = new List<string>();
            using (Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection())
            {
                connection.Open();
                using (Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    // Sorting by name makes the result comparable with the expected array.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
                    using (Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            tables.Add(reader.GetString(0));
                    }
                }
            }
            // After Delete, the database comes back with exactly these three tables and version 1.
            Assert.Equal(new[] { "Challenges", "Settings", "Users" }, tables);
            Assert.Equal(1, Database.GetVersion());
        }
    }
}
