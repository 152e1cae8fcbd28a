/*
 * Holds app-wide preferences in one shared instance, backed by the key/value Settings table. The
 * private constructor runs Load once, when the instance is created, and replaces each field
 * default with the stored value if that key exists. Each property setter writes its new value to
 * the table at once through SaveSetting. SaveSetting uses LoadSetting to choose between INSERT and
 * UPDATE. The view methods turn the current values into display strings.
 */
using System;
using System.Text;
using Mono.Data.Sqlite;

namespace LorriNor.Core
{
    public class Settings
    {
		/// <summary>
		/// Created by the static initializer, so the database is read once, the first time the type
		/// is used.
		/// </summary>
		private static readonly Settings _instance = new Settings();
    	
    	/// <summary>
    	/// Read-only. It is exposed only through Endpoint and is not stored in or loaded from the
    	/// table.
    	/// </summary>
    	string _endpoint = "http://www.stepchallenge.example/api/user/";
		bool _isMiles;
		bool _isAutoSync;
		/// <summary>
		/// The update interval is in minutes. This default of 5 stays in effect when the table has
		/// no UpdateInterval row.
		/// </summary>
		int _updateInterval = 5;
		DateTime _lastSyncTime;
	
		float _androidSensitivity = 0.76f; 
		float _iOSSensitivity     = 0.84f;

        #region Constructor

        private Settings()
        {
            Load();
        }

        #endregion

        public static Settings Shared
        {
            get { return _instance; }
        }

        public string Endpoint
        {
            get { return _endpoint; }
        }

        public bool IsMiles
        {
        	get { return _isMiles; }
        	// This setter and each setter below assign the field first and then persist it, so a
        	// write failure leaves the in-memory value changed.
        	set 
        	{
        		_isMiles = value;
        		SaveSetting("IsMiles", _isMiles);
        	}
        }
        
        public bool IsAutoSync
        {
        	get { return _isAutoSync; }
        	set 
        	{
        		_isAutoSync = value;
        		SaveSetting("IsAutoSync", _isAutoSync);
        	}
        }
        
        public int UpdateInterval
        {
        	get { return _updateInterval; }
        	set 
        	{
        		_updateInterval = value;
        		SaveSetting("UpdateInterval", _updateInterval);
        	}
        }
        
        public DateTime LastSyncTime
        {
        	get { return _lastSyncTime; }
        	set 
        	{
        		_lastSyncTime = value;
        		SaveSetting("LastSyncTime", _lastSyncTime);
        	}
        }
        
        public float AndroidSensitivity
        {
        	get { return _androidSensitivity; }
        	set 
        	{
        		_androidSensitivity = value;
        		SaveSetting("AndroidSensitivity", _androidSensitivity);
        	}
        }
        
        public float IOSSensitivity
        {
        	get { return _iOSSensitivity; }
        	set 
        	{
        		_iOSSensitivity = value;
        		SaveSetting("IOSSensitivity", _iOSSensitivity);
        	}
        }
        
        /// <summary>
        /// A key with no stored row keeps the field's initializer value. A stored value that fails
        /// to parse throws out of the constructor.
        /// </summary>
        void Load()
        {
        	string isMiles = LoadSetting("IsMiles");
        	if(isMiles != null)
        		_isMiles = Convert.ToBoolean(isMiles);
        	
        	string isAutoSync = LoadSetting("IsAutoSync");
        	if(isAutoSync != null)
        		_isAutoSync = Convert.ToBoolean(isAutoSync);
        		
        	string updateInterval = LoadSetting("UpdateInterval");
        	if(updateInterval != null)
        		_updateInterval = Convert.ToInt32(updateInterval);
        	
        	string lastSyncTime = LoadSetting("LastSyncTime");
        	if(lastSyncTime != null)
        		_lastSyncTime = Convert.ToDateTime(lastSyncTime);
        		
			string androidSensitivity = LoadSetting("AndroidSensitivity");
        	if(androidSensitivity != null)
        		_androidSensitivity = Convert.ToSingle(androidSensitivity);
        		
			string iOSSensitivity = LoadSetting("IOSSensitivity");
        	if(iOSSensitivity != null)
        		_iOSSensitivity = Convert.ToSingle(iOSSensitivity);
        }

		#region Database Methods
		
		/// <summary>
		/// Returns the Value of the first matching row. It returns null when there is no row and
		/// also when the query fails, because the error is logged and swallowed.
		/// </summary>
		string LoadSetting(string key)
        {
            // Callers in this class pass only the fixed key names used by Load and the property
            // setters.
            string commandText = string.Format("SELECT Value FROM Settings WHERE Key = '{0}'", key);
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

                        while(reader.Read())
                        {
                            return reader.GetString(0);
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

            return null;
        }
        
        /// <summary>
        /// A null from LoadSetting, whether the row is missing or the read failed, leads to an
        /// INSERT. Otherwise the existing row is updated.
        /// </summary>
        void SaveSetting(string key, object value)
        {
            //check for existing key
            string existingValue = LoadSetting(key);

            //create record
            if(existingValue == null)
            {
                // The value is stored as value.ToString(), so it is read back in the same text
                // form that Load parses.
                string commandText = string.Format(@"INSERT INTO Settings (Key,Value) VALUES ('{0}','{1}')", key, value.ToString());
                Database.WriteCommand(commandText);
            }
            //update existing record
            else
            {
                string commandText = string.Format(@"UPDATE Settings SET Value = '{0}' WHERE Key = '{1}'", value.ToString(), key);
                Database.WriteCommand(commandText);
            }
        }
        
        #endregion
        
        
        #region View Methods
        
        public string GetDistanceUnitString()
        {
			if(IsMiles)
				return "Miles";
			else
				return "Kilometers";	
        }
        
        public string GetSyncModeString()
        {
			if(IsAutoSync)
				return "Auto";
			else
				return "Manual";	
        }
        
        /// <summary>
        /// Maps the interval in minutes to a display label.
        /// </summary>
        public string GetUpdateIntervalString()
        {
			// Values are minutes, e.g. 1440 is one day and 4320 is three days. Other values
			// show as 5 Minutes.
			switch(UpdateInterval)
	        {
	        	case 1:
	        		return "1 Minute";
	        	case 5:
	        		return "5 Minutes";
	        	case 10:
	        		return "10 Minutes";
	        	case 30:
	        		return "30 Minutes";
	        	case 60:
	        		return "1 Hour";
	        	case 1440:
	        		return "1 Day";	
	        	case 4320:
	        		return "3 Days";
	        	default:
	        		return "5 Minutes";
	        }
        }
        
        #endregion
    }
}
