/*
 * Represents the app's user record (name, session key, authenticated flag) in the SQLite Users
 * table. Save decides between INSERT and UPDATE by looking the name up with Find. GetAuthenticated
 * fetches whichever stored user is flagged as authenticated. Both readers fill the object from
 * columns by position, in the order the INSERT writes them.
 */
using System;
using System.Text;
using Mono.Data.Sqlite;

namespace LorriNor.Core
{
    public class User
    {
        string _username;
        string _sessionKey;
        bool _isAuthenticated;
                
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }
                
        public string SessionKey
        {
            get { return _sessionKey; }
            set { _sessionKey = value; }
        }

        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }
            set { _isAuthenticated = value; }
        }
        
        public User()
        {
        	
        }
        
        #region Database Methods

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, for example O'Brien becomes
        /// O''Brien. A null input stays null.
        /// </summary>
        static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Save()
        {
            // Find returns null when no row exists and also when the query fails, and either case
            // takes the INSERT branch.
            User existingUser = Find(Username);

            //create record
            if(existingUser == null)
            {
                // The bool is written as 0 or 1 through Convert.ToInt32, the same form that
                // GetAuthenticated filters on and the readers convert back.
                string commandText = string.Format(@"INSERT INTO Users (Username,SessionKey,IsAuthenticated) VALUES ('{0}','{1}', {2})", Escape(Username), Escape(SessionKey), Convert.ToInt32(IsAuthenticated));
                Database.WriteCommand(commandText);
            }
            //update existing record
            else
            {
                // The row is matched by Username alone, so only the session key and the flag
                // change.
                string commandText = string.Format(@"UPDATE Users SET SessionKey = '{1}', IsAuthenticated = {2} WHERE Username = '{0}'", Escape(Username), Escape(SessionKey), Convert.ToInt32(IsAuthenticated));
                Database.WriteCommand(commandText);
            }
        }
        
        /// <summary>
        /// IsAuthenticated starts false, and nothing is written until Save is called.
        /// </summary>
        public static User CreateNew(string username, string sessionKey)
        {
            return new User { Username = username, SessionKey = sessionKey };
        }
        
        public static User GetAuthenticated()
        {
        	User user = new User();
        	
            // Convert.ToInt32(true) is 1, matching how Save stores the flag.
            string commandText = string.Format("SELECT * FROM Users WHERE IsAuthenticated = {0}", Convert.ToInt32(true));
            Mono.Data.Sqlite.SqliteConnection connection = Database.GetConnection();
            try
            {
                connection.Open();

                using(Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    using(Mono.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        if(!reader.HasRows)
                            return null;

                        // If several users are flagged, each row overwrites the last, so the final
                        // row read is returned.
                        while(reader.Read())
                        {
                            // Columns are read by position: 0 is Username, 1 is SessionKey and 2
                            // is IsAuthenticated, the order of the INSERT.
                            user.Username = reader.GetString(0);
                            user.SessionKey = reader.GetString(1);
                            user.IsAuthenticated = Convert.ToBoolean(reader.GetInt32(2));
                        }

                        return user;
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
		/// Returns null when no row matches or when the query fails. A null username is searched as
		/// an empty string.
		/// </summary>
		public static User Find(string username)
        {
			User user = new User();
			
            string commandText = "SELECT * FROM Users WHERE Username = @username";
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
                            user.Username = reader.GetString(0);
                            user.SessionKey = reader.GetString(1);
                            user.IsAuthenticated = Convert.ToBoolean(reader.GetInt32(2));
                        }

                        return user;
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

        #endregion
    }
}
