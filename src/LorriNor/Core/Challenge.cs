/*
 * Models a step-count challenge for one user and persists it as a row of the SQLite Challenges
 * table. A challenge is created Pending, GetStatus moves it to Active when the current time falls
 * inside its window, and Start promotes it to In Progress and saves it. AddStep adds steps and
 * completes the challenge once the total reaches TargetSteps. TargetSteps and every distance,
 * speed and progress figure are derived from one average step length of 0.716 m. Every change that
 * AddStep, Start or CompleteChallenge makes is written straight back with Save, which chooses
 * INSERT or UPDATE by looking the row up with Find.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LorriNor.Core
{
    public class Challenge
    {
        int _challengeId;
        string _name;
        string _description;
        DateTime _starts;
        DateTime _ends;
        double _targetDistanceInMiles;
        /// <summary>
        /// DateStarted and DateCompleted stay DateTime.MinValue until set. IsComplete treats
        /// DateCompleted at or after Starts as the sign of completion, so the default value reads
        /// as not complete.
        /// </summary>
        DateTime _dateStarted;
        DateTime _dateCompleted;
        /// <summary>
        /// Steps (this field) and StepsRecorded are kept apart, but every total in this class uses
        /// their sum.
        /// </summary>
        int _stepCount;
        int _stepsRecorded;
        string _username;
        /// <summary>
        /// The values this class assigns are "Pending", "Active", "In Progress", "Complete" and
        /// "Expired", and Start switches on those strings.
        /// </summary>
        string _status;

        public int ChallengeId
        {
            get { return _challengeId; }
            set { _challengeId = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public DateTime Starts
        {
            get { return _starts; }
            set { _starts = value; }
        }

        public DateTime Ends
        {
            get { return _ends; }
            set { _ends = value; }
        }

        public double TargetDistanceInMiles
        {
            get { return _targetDistanceInMiles; }
            set { _targetDistanceInMiles = value; }
        }

        public DateTime DateStarted
        {
            get { return _dateStarted; }
            set { _dateStarted = value; }
        }

        public DateTime DateCompleted
        {
            get { return _dateCompleted; }
            set { _dateCompleted = value; }
        }

        public int Steps
        {
            get { return _stepCount; }
            set { _stepCount = value; }
        }

        public int StepsRecorded
        {
            get { return _stepsRecorded; }
            set { _stepsRecorded = value; }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public string Status
        {
            get { return _status; }
            // The setter is private, so Status changes only through CreateNew, GetStatus, Start,
            // CompleteChallenge and the database readers in this class.
            private set { _status = value; }
        }
        
        /// <summary>
        /// Both lengths are in meters. Their average, (0.762 + 0.670) / 2 = 0.716 m, is the single
        /// step length used for target steps and distance.
        /// </summary>
        double _avgStepLengthMen = 0.762;  //30 inch steps
        double _avgStepLengthWomen = 0.670; //26 inch steps
        int _targetSteps;
        /// <summary>
        /// The value is recomputed on every read, so a change to TargetDistanceInMiles shows up at
        /// the next read with no separate refresh.
        /// </summary>
        public int TargetSteps
        {
        	get
        	{
        		CalculateTargetSteps();
        		return _targetSteps;
        	}
        }

        public Challenge()
        {
        }
        
        void CalculateTargetSteps()
        {
        	double avgStepLengthCombined = (_avgStepLengthMen + _avgStepLengthWomen) / 2;
        	// 1609.344 is meters per mile. For example, 10 miles is 16093.44 m.
        	double distanceInMeters = TargetDistanceInMiles * 1609.344;
        	// The cast truncates. 16093.44 / 0.716 = 22476.87, which gives 22476 steps; 1 mile
        	// gives 2247.
        	_targetSteps = (int) (distanceInMeters / avgStepLengthCombined);
        }
        
        public string GetSteps()
        {
        	// Returns the combined count of both step counters as text.
        	return (Steps + StepsRecorded).ToString();
        }
        
        /// <summary>
        /// Sets Status in memory only and does not call Save. The order of the checks decides which
        /// status wins when several apply.
        /// </summary>
        public string GetStatus()
        {
            //if current time is greater than ends time
            // status = expired
        
            if(DateTime.Now >= Ends)
            {
                Status = "Expired";
                return Status;
            }

            // Completion is tested only after the expiry test, so a completed challenge whose end
            // time has passed reports Expired.
            if(IsComplete())
            {
                Status = "Complete";
                return Status;
            }

            //else if status = pending and current time is between starts and ends
            // status = active
			if(Status == "Pending" && DateTime.Now <= Ends && DateTime.Now >= Starts)
			{
			    // Only a Pending challenge inside its Starts to Ends window becomes Active. Any
			    // other status, including In Progress, falls through unchanged.
			    Status = "Active";
			    return Status;
			}			

            // A Pending challenge whose Starts time is still ahead stays Pending here.
            return Status;
        }
        
        /// <summary>
        /// Starting depends on GetStatus first. A challenge becomes In Progress only if it is
        /// currently Active and the user has no other In Progress row in the database.
        /// </summary>
        public ChallengeStartResult Start()
        {
            switch(GetStatus())
            {
                case "Active":
                    // This queries the database, so the check sees only challenges already saved
                    // with the In Progress status.
                    if(UserHasChallengeInProgress(Username))
                        return ChallengeStartResult.CurrentChallengeActive;

                    DateStarted = DateTime.Now;
                    Status = "In Progress";
                    // Persists the new status and start time. Active itself is never written by
                    // this path; it moves straight to In Progress.
                    Save();
                    return ChallengeStartResult.Success;

                case "In Progress":
                    return ChallengeStartResult.AlreadyStarted;

                case "Expired":
                    return ChallengeStartResult.StatusExpired;

                case "Complete":
                    return ChallengeStartResult.AlreadyComplete;

                // Reached for Pending (a challenge whose start time is still ahead) and for any
                // status string that no case lists.
                default:
                    return ChallengeStartResult.StatusPending;
            }
        }
        
        public void AddStep()
        {
            Steps++;
            
			// The target check runs after the step is added, so the step that reaches the
			// target completes the challenge.
			if(Steps + StepsRecorded >= TargetSteps && !IsComplete())
				CompleteChallenge();
            
            // When this step completed the challenge, CompleteChallenge has already saved, so the
            // row is written twice.
            Save();
        }
        
        public void AddStep(int steps)
        {
            Steps += steps;
            
			// Same order as AddStep(): the check sees the count after these steps are added.
			if(Steps + StepsRecorded >= TargetSteps && !IsComplete())
				CompleteChallenge();
            
            Save();
        }

        /// <summary>
        /// Besides answering, this sets Steps to TargetSteps whenever the challenge is complete.
        /// Every caller (GetStatus, AddStep and the speed and duration methods) triggers that.
        /// </summary>
        public bool IsComplete()
        {
            if(DateCompleted >= Starts)
            {
                Steps = TargetSteps;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Marks the challenge done: Steps is set to the target, the completion time is stamped and
        /// Status becomes Complete, and then the row is saved.
        /// </summary>
        void CompleteChallenge()
        {
            Steps = TargetSteps;
            DateCompleted = DateTime.Now;
            Status = "Complete";

            Save();
        }
        
        public string GetStartEndString()
        {
	        // The three-letter month name in "dd MMM yyyy" follows the current culture.
	        return string.Format("{0} - {1}", Starts.ToString("dd MMM yyyy"), Ends.ToString("dd MMM yyyy"));
        }
        
        double GetMilesTraveled()
        {
        	double averageStepLength = (_avgStepLengthMen + _avgStepLengthWomen) / 2;
        	// Steps and StepsRecorded both count. Example: 1000 steps is 716 m, about 0.44 miles.
        	double distanceInMeters = (Steps + StepsRecorded) * averageStepLength;
        	// 0.000621371192 is miles per meter.
        	double distanceInMiles = distanceInMeters * 0.000621371192;
            return distanceInMiles;
        }

        double GetKilometersTraveled()
        {
            double miles = GetMilesTraveled();
            // Kilometers per mile; the result is the same distance as GetMilesTraveled in
            // kilometers.
            double kilometers = miles * 1.6093442;
            return kilometers;
        }
        
        public string GetDistanceTraveled(bool isMiles)
        {
			// Rounds to two decimals with midpoints away from zero, so 1.125 becomes 1.13 rather
			// than the banker's-rounding 1.12.
			if(isMiles)
            	return Math.Round(GetMilesTraveled(), 2, MidpointRounding.AwayFromZero) + " Miles";
			else
            	return Math.Round(GetKilometersTraveled(), 2, MidpointRounding.AwayFromZero) + " Kilometers";
        }

        public string GetProgress()
        {
            // The cast to double prevents integer division. For example, 1123 of 2247 steps gives
            // 49.9777..., which rounds to "49.98 %".
            double percent = ((double)(Steps + StepsRecorded) / TargetSteps) * 100;
            percent = Math.Round(percent, 2, MidpointRounding.AwayFromZero);
            return percent + " %";
        }

        /// <summary>
        /// The speed is distance over the time since DateStarted, measured to now or to
        /// DateCompleted once the challenge is complete. For example, 3 miles over 1.5 hours gives
        /// 2 mph.
        /// </summary>
        double GetMilesPerHour()
        {
            DateTime end = DateTime.Now;
            if(IsComplete())
                end = DateCompleted;

            TimeSpan timeTaken = end - DateStarted;
            double hoursTaken = timeTaken.TotalHours;
            double mph = GetMilesTraveled() / hoursTaken;

            return mph;
        }

        /// <summary>
        /// Same timing rule as GetMilesPerHour, applied to the distance in kilometers.
        /// </summary>
        double GetKilometersPerHour()
        {
            DateTime end = DateTime.Now;
            if(IsComplete())
                end = DateCompleted;

            TimeSpan timeTaken = end - DateStarted;
            double hoursTaken = timeTaken.TotalHours;
            double kmh = GetKilometersTraveled() / hoursTaken;

            return kmh;
        }

        public string GetSpeed(bool isMiles)
        {
			if(isMiles)
            	return Math.Round(GetMilesPerHour(), 2, MidpointRounding.AwayFromZero) + " Mph";
			else
				return Math.Round(GetKilometersPerHour(), 2, MidpointRounding.AwayFromZero) + " Kph";
        }

        public string GetDuration()
        {
            DateTime end = DateTime.Now;
            if(IsComplete())
                end = DateCompleted;

            // Measured from DateStarted to now, or to DateCompleted once the challenge is
            // complete, the same way as the speed methods.
            TimeSpan timeTaken = end - DateStarted;

            // Hours come from TotalHours truncated to an int, so they can pass 24. A span of 26 h
            // 5 min 3 s formats as "26:05:03".
            string duration = string.Format("{0}:{1}:{2}",((int)timeTaken.TotalHours).ToString().PadLeft(2,'0'),timeTaken.Minutes.ToString().PadLeft(2,'0'), timeTaken.Seconds.ToString().PadLeft(2,'0'));
            return duration;
        }

        #region Database Methods

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example
        /// O'Brien becomes O''Brien. A null input stays null.
        /// </summary>
        static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Save()
        {
            // Find matches on both Username and ChallengeId. It returns null when there is no row
            // and also when the query fails, and either case takes the INSERT branch.
            Challenge existingChallenge = Find(Username, ChallengeId);

            //create record
            if(existingChallenge == null)
            {
                // The column order here is the order the readers below rely on when they read
                // fields 0 to 11 by position. Dates and numbers are turned into text by
                // string.Format's default formatting.
                string commandText = string.Format(@"INSERT INTO Challenges 
(ChallengeId, Name, Description, Starts, Ends, TargetDistanceInMiles, DateStarted, DateCompleted, Steps, StepsRecorded, Username, Status) VALUES ({0}, '{1}', '{2}', '{3}', '{4}', {5}, '{6}', '{7}', {8}, {9}, '{10}', '{11}')", ChallengeId, Escape(Name), Escape(Description), Starts, Ends, TargetDistanceInMiles, DateStarted, DateCompleted, Steps, StepsRecorded, Escape(Username), Escape(Status));
                Database.WriteCommand(commandText);
            }
            //update existing record
            else
            {
                // The WHERE clause matches ChallengeId alone, even though the lookup above also
                // matched Username.
                string commandText = string.Format(@"UPDATE Challenges SET 
Name = '{1}', 
Description = '{2}', 
Starts = '{3}', 
Ends = '{4}', 
TargetDistanceInMiles = {5}, 
DateStarted = '{6}', 
DateCompleted = '{7}', 
Steps = {8}, 
StepsRecorded = {9}, 
Username = '{10}', 
Status = '{11}' WHERE ChallengeId = {0}", ChallengeId, Escape(Name), Escape(Description), Starts, Ends, TargetDistanceInMiles, DateStarted, DateCompleted, Steps, StepsRecorded, Escape(Username), Escape(Status));
                Database.WriteCommand(commandText);
            }
        }
        
        /// <summary>
        /// Only the listed fields are set. The step counts start at zero and both dates stay at
        /// DateTime.MinValue, and the challenge is not saved until something calls Save.
        /// </summary>
        public static Challenge CreateNew(int challengeId, string name, string description, DateTime starts, DateTime ends, int targetDistance, string username)
        {
            return new Challenge { ChallengeId = challengeId, Name = name, Description = description, Starts = starts, Ends = ends, TargetDistanceInMiles = targetDistance, Username = username, Status = "Pending" };
        }
        
		/// <summary>
		/// Returns every stored challenge for the user in reader order. The list is empty when no
		/// row matches and also when the query fails, because the error is logged and swallowed.
		/// </summary>
		public static IEnumerable<Challenge> AllChallengesForUser(string username)
        {
            List<Challenge> challengeList = new List<Challenge>();

            string commandText = "SELECT * FROM Challenges WHERE Username = @username";
            Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection();
            try
            {
                connection.Open();

                using(Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    // A null username is sent as an empty string, so the query still runs.
                    command.Parameters.AddWithValue("@username", username ?? string.Empty);
                    using(Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        if(!reader.HasRows)
                            return challengeList;

                        while(reader.Read())
                        {
                            Challenge challenge = new Challenge();
                            challenge.ChallengeId = reader.GetInt32(0);
                            challenge.Name = reader.GetString(1);
                            challenge.Description = reader.GetString(2);
                            // Stored dates are text and are parsed back with Convert.ToDateTime,
                            // which uses the current culture.
                            challenge.Starts = Convert.ToDateTime(reader.GetString(3));
                            challenge.Ends = Convert.ToDateTime(reader.GetString(4));
                            challenge.TargetDistanceInMiles = reader.GetInt32(5);
                            challenge.DateStarted = Convert.ToDateTime(reader.GetString(6));
                            challenge.DateCompleted = Convert.ToDateTime(reader.GetString(7));
                            challenge.Steps = reader.GetInt32(8);
                            challenge.StepsRecorded = reader.GetInt32(9);
                            challenge.Username = reader.GetString(10);
                            challenge.Status = reader.GetString(11);
                            challengeList.Add(challenge);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Trace("DB Error: {0}", ex);
            }
            finally
            {
                // Runs on every exit, including the early return inside the using blocks, so the
                // connection is always closed.
                if(connection != null)
                    connection.Close();
            }

            return challengeList;
        }
        
        /// <summary>
        /// Returns null when no row matches or when the query fails.
        /// </summary>
        public static Challenge Find(string username, int challengeId)
        {
            Challenge challenge = new Challenge();

            // The integer id is formatted into the SQL text, while the username is passed as a
            // parameter.
            string commandText = string.Format("SELECT * FROM Challenges WHERE Username = @username AND ChallengeId = {0}", challengeId);
            Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection();
            try
            {
                connection.Open();

                using(Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    command.Parameters.AddWithValue("@username", username ?? string.Empty);
                    using(Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        if(!reader.HasRows)
                            return null;

                        // If several rows match, each row overwrites the previous one, so the last
                        // row read is returned.
                        while(reader.Read())
                        {
                            challenge.ChallengeId = reader.GetInt32(0);
                            challenge.Name = reader.GetString(1);
                            challenge.Description = reader.GetString(2);
                            challenge.Starts = Convert.ToDateTime(reader.GetString(3));
                            challenge.Ends = Convert.ToDateTime(reader.GetString(4));
                            challenge.TargetDistanceInMiles = reader.GetInt32(5);
                            challenge.DateStarted = Convert.ToDateTime(reader.GetString(6));
                            challenge.DateCompleted = Convert.ToDateTime(reader.GetString(7));
                            challenge.Steps = reader.GetInt32(8);
                            challenge.StepsRecorded = reader.GetInt32(9);
                            challenge.Username = reader.GetString(10);
                            challenge.Status = reader.GetString(11);
                        }

                        return challenge;
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Trace("DB Error: {0}", ex);
            }
            finally
            {
                if(connection != null)
                    connection.Close();
            }

            return null;
        }
               
		/// <summary>
		/// Returns null when no row matches, and on a database error.
		/// </summary>
		public static Challenge GetCurrentChallengeForUser(string username)
        {
			// The same object is filled for every matching row, so with more than one In Progress
			// row the last one read wins.
			Challenge challenge = new Challenge();
			
            string commandText = "SELECT * FROM Challenges WHERE Username = @username AND Status = 'In Progress'";
            Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection();
            try
            {
                connection.Open();

                using(Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    command.Parameters.AddWithValue("@username", username ?? string.Empty);
                    using(Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        if(!reader.HasRows)
                            return null;

                        while(reader.Read())
                        {
                            challenge.ChallengeId = reader.GetInt32(0);
                            challenge.Name = reader.GetString(1);
                            challenge.Description = reader.GetString(2);
                            challenge.Starts = Convert.ToDateTime(reader.GetString(3));
                            challenge.Ends = Convert.ToDateTime(reader.GetString(4));
                            challenge.TargetDistanceInMiles = reader.GetInt32(5);
                            challenge.DateStarted = Convert.ToDateTime(reader.GetString(6));
                            challenge.DateCompleted = Convert.ToDateTime(reader.GetString(7));
                            challenge.Steps = reader.GetInt32(8);
                            challenge.StepsRecorded = reader.GetInt32(9);
                            challenge.Username = reader.GetString(10);
                            challenge.Status = reader.GetString(11);
                        }

                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Trace("DB Error: {0}", ex);
                return null;
            }
            finally
            {
                if(connection != null)
                    connection.Close();
            }

            return challenge;
        }
        
		/// <summary>
		/// COUNT yields exactly one row, so the answer depends on whether that count is above zero.
		/// A query failure is logged and gives false.
		/// </summary>
		public static bool UserHasChallengeInProgress(string username)
        {
            string commandText = "SELECT COUNT(ChallengeId) FROM Challenges WHERE Username = @username AND Status = 'In Progress'";
            Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection();
            try
            {
                connection.Open();

                using(Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    command.Parameters.AddWithValue("@username", username ?? string.Empty);
                    using(Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        if(!reader.HasRows)
                            return false;

                        while(reader.Read())
                        {
                            int count = reader.GetInt32(0);
                            if(count > 0)
                                return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Trace("DB Error: {0}", ex);
            }
            finally
            {
                if(connection != null)
                    connection.Close();
            }

            return false;
        }

        #endregion
    }
}
