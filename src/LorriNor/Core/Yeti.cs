using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorriNor.Core
{
    /// <summary>
    /// Static sign-in helpers sharing one cached User in _user, which AuthenticateUser,
    /// GetCurrentSignedInUser and SignOutCurrentSignedInUser all read or replace.
    /// </summary>
    public class Security
    {
        public enum AuthenticateResult
        {
            Success,
            NoNetwork,
            Failed
        }

        public Security ()
        {
        }

        /// <summary>
        /// The demo branch matches the username in any case but the password exactly, and never
        /// calls the server. Every other pair goes through WebService.SignIn. Unauthorised,
        /// ServerError and FailedToGetSessionKey all collapse into Failed, and only NoNetwork is
        /// passed on as its own value.
        /// </summary>
        public static AuthenticateResult AuthenticateUser(string email, string password)
        {
            if (email.Equals("norteno", StringComparison.InvariantCultureIgnoreCase) && password == "<demo-password>")
            {
                bool ok = SaveUser(email, password);

                if (ok)
                {
                    return AuthenticateResult.Success;
                }
                else
                {
                    return AuthenticateResult.Failed;
                }
            }

            // The server receives the 32-character lowercase hex MD5 of the password, never the
            // plain text.
            WebService.SignInResult result = WebService.SignIn(email, CreateMD5Hash(password));

            if (result.Result == WebService.WebServiceResult.Success)
            {
                bool ok = SaveUser(email, result.SessionKey);

                if (ok)
                {
                    return AuthenticateResult.Success;
                }
            }
            else if (result.Result == WebService.WebServiceResult.NoNetwork)
            {
                return AuthenticateResult.NoNetwork;
            }

            return AuthenticateResult.Failed;
        }

        /// <summary>
        /// Shared by every static member of Security; SaveUser replaces it and sign-out sets it
        /// back to null.
        /// </summary>
        static User _user = null;

        /// <summary>
        /// Loads lazily through User.GetAuthenticated on the first call, and again after sign-out
        /// clears the cache. A null load is not cached, so the next call tries again.
        /// </summary>
        public static User GetCurrentSignedInUser()
        {
            if (_user == null)
            {
                _user = User.GetAuthenticated(); 
            }
            
            return _user;
        }

        /// <summary>
        /// Does nothing when no user is cached, so a stored user that was never loaded here stays
        /// marked as authenticated. The server call comes first, and then the local record is
        /// cleared and saved before the cache is dropped.
        /// </summary>
        public static void SignOutCurrentSignedInUser()
        {
            if (_user != null)
            {
                WebService.SignOut(_user.SessionKey);

                _user.IsAuthenticated = false;
                _user.SessionKey = string.Empty;
                _user.Save();
                _user = null;
            }
        }

        /// <summary>
        /// Updates the stored user with this email, or creates one, and then leaves it in the _user
        /// cache as the signed-in user. In the shown code it returns true on both paths.
        /// </summary>
        static bool SaveUser(string email, string sessionKey)
        {
            _user = User.Find(email);

            if (_user != null)
            {
				_user.SessionKey = sessionKey;
                _user.IsAuthenticated = true;

                // For the demo username the stored key is the MD5 hex of the value passed in,
                // which on the demo path is the password itself.
                if (_user.Username.Equals("norteno", StringComparison.InvariantCultureIgnoreCase))
                {
					_user.SessionKey = CreateMD5Hash(sessionKey);
                }

				_user.Save();
            }
            else
            {
                _user = User.CreateNew(email, sessionKey);
                _user.IsAuthenticated = true;

                if (_user.Username.Equals("norteno", StringComparison.InvariantCultureIgnoreCase))
                {
                    _user.SessionKey = CreateMD5Hash(sessionKey);
                }

				_user.Save();
			}

            return true;
        }

        /// <summary>
        /// Each of the 16 hash bytes becomes two lowercase hex digits, so the result is always 32
        /// characters; a byte 0x0A becomes "0a".
        /// </summary>
        public static string CreateMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Encoding.ASCII replaces any character outside ASCII with '?', so such inputs
                // hash as if they held '?'.
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Outcome of one sync run, and the text the UI shows for it.
    /// </summary>
    public class SyncResult
    {
        public bool ScheduledSync { get; set; }
        public Result Result { get; set; }
        public int StepsContributed { get; set; }

        /// <summary>
        /// Starts as Failed, and SyncTask overwrites it on every path it returns from.
        /// </summary>
        public SyncResult()
        {
            this.Result = Result.Failed;
        }

        /// <summary>
        /// Failed and any value without its own case get the title "Failed".
        /// </summary>
        public string GetMessageTitle()
        {
            switch (Result)
            {
                case Result.Success:
                    return "Sync Complete";
                case Result.NoNetwork:
                    return "Network Connection";
                case Result.Unauthorised:
                    return "Incorrect email or password";
                case Result.FailedDemoUser:
                    return "Cant Sync";
                default:
                    return "Failed";
            }
        }

        /// <summary>
        /// The success text includes the count, e.g. StepsContributed 250 gives "Sync Was
        /// Successfull. 250 Steps contributed."
        /// </summary>
        public string GetMessage()
        {
            switch (Result)
            {
                case Result.Success:
                    return string.Format("Sync Was Successfull. {0} Steps contributed.", StepsContributed);
                case Result.NoNetwork:
                    return "Could not connect to the server. Check your internet.";
                case Result.Unauthorised:
                    return "Try your email or password again.";
                case Result.FailedDemoUser:
                    return "Cant Sync with Demo User";
                default:
                    return "Failed";
            }
        }
    }

    /// <summary>
    /// Runs a sync on a BackgroundWorker, either on demand or from a one-minute timer that checks
    /// the settings, and reports through SyncFinished.
    /// </summary>
    public class SyncService
    {
        public delegate void SyncFinishedEventHandler(SyncResult result);
        /// <summary>
        /// Raised from DoWork, so handlers run on the worker's background thread rather than the
        /// caller's thread.
        /// </summary>
        public event SyncFinishedEventHandler SyncFinished;

        /// <summary>
        /// Replaced on each Sync call; the old worker is only asked to cancel.
        /// </summary>
        System.ComponentModel.BackgroundWorker _worker;
        System.Timers.Timer _timer;
        /// <summary>
        /// Serialises SyncTask so that two workers never submit the same step count at once.
        /// </summary>
        readonly object _syncLock = new object();

        public SyncService()
        {
        }

        protected void OnSyncFinished(SyncResult result)
        {
            if (SyncFinished != null)
            {
                SyncFinished(result);
            }
        }

        /// <summary>
        /// Stops the timer first so it can't fire mid-setup, and records LastSyncTime before the
        /// work starts, so NeedSynced counts the interval from the start of this sync.
        /// </summary>
        public void Sync(bool scheduled = false)
        {
            StopTimer();
            System.Console.WriteLine(string.Format("Synced at {0}", DateTime.Now));

            Settings.Shared.LastSyncTime = DateTime.Now;

            // CancelAsync only sets a flag, and DoWork never checks it, so the old run still
            // finishes.
            if(_worker != null && _worker.IsBusy)
            {
                _worker.CancelAsync();
            }

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += (sender, e) =>
            {
                SyncResult result;

                // A cancelled sync still runs to its end, so the next one waits for it instead of
                // submitting the same steps alongside it.
                lock (_syncLock)
                {
                    result = SyncTask(scheduled);
                }

                // Called outside the lock, so a waiting sync can start while handlers still run.
                OnSyncFinished(result);
            };

            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }

            // Start the timer again in either mode, as OnCreate does: NeedSynced skips its ticks in Manual mode.
            StartTimer();
        }

        /// <summary>
        /// Runs in order: refuse the demo user, submit unsent steps for the current challenge, then
        /// fetch the active challenge. It stops at the first failure, and an Unauthorised answer at
        /// either stage marks the stored user as signed out.
        /// </summary>
        private SyncResult SyncTask(bool scheduled)
        {
            SyncResult syncResult = new SyncResult();
            syncResult.ScheduledSync = scheduled;

            User user = Security.GetCurrentSignedInUser();
            
            // This check is ordinal and case-sensitive, unlike the demo checks in Security.
            if (user.Username.Equals("norteno"))
            {
                syncResult.Result = Result.FailedDemoUser;
                return syncResult;
            }

            // With no local challenge the step submission is skipped and only the challenge
            // refresh runs.
            Challenge challenge = Challenge.GetCurrentChallengeForUser(user.Username);

            if (challenge != null)
            {
                // Had an active Challenge. Sync Steps.
                WebService.SubmitStepsResult result = WebService.SubmitStepCount(user.SessionKey, challenge.ChallengeId, challenge.Steps);

                if (result.Result != WebService.WebServiceResult.Success)
                {
                    // Failed to Sync Steps to Server.
                    syncResult.Result = GetSyncResult(result.Result);

                    if (syncResult.Result == Result.Unauthorised)
                    {
                        // Session Key has expired and the user has not been authenticated.
                        user.IsAuthenticated = false;
                        user.Save();
                    }

                    return syncResult;
                }
                else
                {
                    // The server's count is used, not the local one; e.g. Steps 500, StepsRecorded
                    // 1200 and a reply of 500 give StepsRecorded 1700 and Steps 0.
                    syncResult.StepsContributed = result.StepsContributed;

                    challenge.StepsRecorded += syncResult.StepsContributed;
                    // Resetting Steps to 0 only after a successful submit keeps failed submissions
                    // to be resent by the next sync.
                    challenge.Steps = 0;
                    challenge.Save();
                    user.Save();
                }
            }

            // Refreshes or creates the local record of the active challenge; see
            // WebService.GetCurrentChallenge.
            WebService.GetChallengeResult challengeResult = WebService.GetCurrentChallenge(user.SessionKey);

            if (challengeResult.Result != WebService.WebServiceResult.Success)
            {
                // Failed to Get Current Challenge.
                syncResult.Result = GetSyncResult(challengeResult.Result);

                if (syncResult.Result == Result.Unauthorised)
                {
                    // Session Key has expired and the user has not been authenticated.
                    user.IsAuthenticated = false;
                    user.Save();
                }

                return syncResult;
            }

            // Reached only when both calls succeeded, or when there was nothing to submit and the
            // refresh succeeded.
            syncResult.Result = Result.Success;
            return syncResult;
        }

        /// <summary>
        /// FailedToGetSessionKey and ServerError have no case here, so they become Failed.
        /// </summary>
        private Result GetSyncResult(WebService.WebServiceResult webServiceResult)
        {
            switch (webServiceResult)
            {
                case WebService.WebServiceResult.Success:
                    return Result.Success;
                case WebService.WebServiceResult.NoNetwork:
                    return Result.NoNetwork;
                case WebService.WebServiceResult.Unauthorised:
                    return Result.Unauthorised;
                default:
                    return Result.Failed;
            }
        }

        /// <summary>
        /// Creates a fresh timer on every call; Sync calls StopTimer first, so only one timer is
        /// kept in _timer.
        /// </summary>
        public void StartTimer()
        {            
            _timer = new System.Timers.Timer();
            // 1000 ms × 60 × 1 = 60,000 ms, so NeedSynced is checked once a minute.
            _timer.Interval = 1000 * 60 * 1;
            _timer.Enabled = true;
            // Elapsed runs on a thread-pool thread, and Sync(true) from here replaces this timer
            // with a new one.
            _timer.Elapsed += (sender, e) => 
            {
                if (NeedSynced())
                {
                    Sync(true);
                }
            };
        }

        /// <summary>
        /// Safe to call repeatedly; a null timer is skipped.
        /// </summary>
        public void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Enabled = false;
                _timer = null;
            }
        }

        /// <summary>
        /// True only when auto sync is on and at least UpdateInterval minutes have passed since
        /// LastSyncTime.
        /// </summary>
        bool NeedSynced()
        {
            if(!Settings.Shared.IsAutoSync)
            {
                return false;
            }

            // check if its time to sync.
            DateTime lastSyncTime = Settings.Shared.LastSyncTime;
            int syncInterval = Settings.Shared.UpdateInterval;

            // E.g. last sync 20 minutes ago with an interval of 15 gives diff 20.0 ≥ 15, so a sync
            // runs; at 14.9 minutes it waits for a later tick.
            TimeSpan ts = DateTime.Now - lastSyncTime;
            double diff = ts.TotalMinutes;

            if (diff >= syncInterval)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Static wrappers over RestService calls, each turning the HTTP outcome into a
    /// WebServiceResult and, where needed, parsed data.
    /// </summary>
    public class WebService
    {
        public enum WebServiceResult
        {
            Success,
            NoNetwork,
            Unauthorised,
            FailedToGetSessionKey,
            ServerError
        }

        public WebService()
        {
        }

        /// <summary>
        /// Forbidden and Unauthorised both become Unauthorised; any status without a case becomes
        /// ServerError.
        /// </summary>
        private static WebServiceResult GetWebServiceResult(StatusCode statusCode)
        {
            switch (statusCode)
            {
                case StatusCode.Success:
                    return WebServiceResult.Success;
                case StatusCode.NoNetwork:
                    return WebServiceResult.NoNetwork;
                case StatusCode.Forbidden:
                case StatusCode.Unauthorised:
                    return WebServiceResult.Unauthorised;
                default:
                    return WebServiceResult.ServerError;
            }
        }

        /// <summary>
        /// On success Result is left at its default, the first enum member Success, and Data holds
        /// the parsed settings; on failure Data stays null.
        /// </summary>
        public static WebService.SensitivityResult GetSensitivity()
        {
            WebService.SensitivityResult result = new WebService.SensitivityResult();

            // Uses a fixed base address rather than Settings.Shared.Endpoint, unlike the sign-in
            // and challenge calls.
            RestService service = new RestService("http://yeti.example/yetiservice.svc/");

            RequestResult requestResult = service.GetRequest("settings");

            if (requestResult.StatusCode == StatusCode.Success)
            {
                result.Data = JsonConvert.DeserializeObject<WebService.SensitivityDto>(requestResult.Response);
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// Posts both sensitivity values with the given credentials as JSON; the username and
        /// values are traced, the password is not.
        /// </summary>
        public static WebService.SensitivityResult SetSensitivity(string user, string password, float android, float ios)
        {
            WebService.SensitivityResult result = new WebService.SensitivityResult();

            RestService service = new RestService("http://yeti.example/yetiservice.svc/");

          Logger.Trace("username: {0}", user);
          Logger.Trace("Sensitivity Settings, Android {0} iOS {1}", android, ios);

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("AndroidSensitivity", android.ToString());
            parameters.Add("IOSSensitivity", ios.ToString());
            parameters.Add("Username", user);
            parameters.Add("Password", password);

            RequestResult requestResult = service.PostRequest("settings", parameters, ContentType.Json);

            if (requestResult.StatusCode == StatusCode.Success)
            {
                // A 200 reply counts as success only when its body reads as the boolean true;
                // false becomes ServerError.
                if (Convert.ToBoolean(requestResult.Response))
                {
                    result.Result = WebServiceResult.Success;
                }
                else
                {
                    result.Result = WebServiceResult.ServerError;
                }
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// JSON body of a successful login reply, mapped by snake_case property names.
        /// </summary>
        public class SignInResponseDto
        {
          
            [JsonProperty("message")]
            public string Message { get; set; }
            [JsonProperty("session_key")]
            public string SessionKey { get; set; }
        }

        /// <summary>
        /// The "challenge" object inside the active-challenge reply.
        /// </summary>
        public class ChallengeDto
        {
            [JsonProperty("id")]
            public int ChallengeId { get; set; }
            /// <summary>
            /// Start, end and launch times are seconds since 1970-01-01, converted in
            /// GetCurrentChallenge.
            /// </summary>
            [JsonProperty("start_date")]
            public double StartDate { get; set; }
            [JsonProperty("end_date")]
            public double EndDate { get; set; }
            [JsonProperty("duration")]
            public int Duration { get; set; }
            [JsonProperty("launched_at")]
            public double LaunchedAt { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }
            [JsonProperty("distance")]
            public int Distance { get; set; }
        }

        /// <summary>
        /// No JsonProperty attributes, so Json.NET matches these to JSON names that equal the
        /// property names, ignoring case.
        /// </summary>
        public class SensitivityDto
        {
            public float AndroidSensitivity { get; set; }
            public float IOSSensitivity { get; set; }
        }

        /// <summary>
        /// SessionKey is set only when Result is Success.
        /// </summary>
        public class SignInResult
        {
            public string SessionKey { get; set; }
            public WebServiceResult Result { get; set; }
        }

        public class SensitivityResult
        {
            public WebServiceResult Result { get; set; }
            public WebService.SensitivityDto Data { get; set; }
        }

        public class GetChallengeResult
        {
            public WebServiceResult Result { get; set; }
        }

        public class SubmitStepsResult
        {
            public WebServiceResult Result { get; set; }
            public int StepsContributed { get; set; }
        }

        public class SettingResult
        {
            public WebServiceResult Result { get; set; }
            public string IOSValue { get; set; }
            public string AndroidValue { get; set; }
        }

        /// <summary>
        /// Posts form-encoded email and password to the login route under Settings.Shared.Endpoint.
        /// </summary>
        public static SignInResult SignIn(string username, string hashedPassword)
        {
            WebService.SignInResult result = new SignInResult();
            // Preset to Success; the branches below always overwrite it.
            result.Result = WebServiceResult.Success;

            RestService service = new RestService(Settings.Shared.Endpoint);
            Logger.Trace("Connect to {0} with username: {1}", Settings.Shared.Endpoint, username);

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("email", username);
            parameters.Add("password", hashedPassword);

            RequestResult requestResult = service.PostRequest("login", parameters, ContentType.FormUrlEncoded);
          

            Logger.Trace("Response Status Code:  {0}", requestResult.StatusCode);

            if (requestResult.StatusCode == StatusCode.Success)
            {
                // process
                WebService.SignInResponseDto response = JsonConvert.DeserializeObject<WebService.SignInResponseDto>(requestResult.Response);

                // DeserializeObject gives null for a body of "null", which is reported as
                // FailedToGetSessionKey.
                if (response != null)
                {
                    result.SessionKey = response.SessionKey;
                    result.Result = WebServiceResult.Success;
                    Logger.Trace("Response SessionKey received");
                }
                else
                {
                    result.Result = WebServiceResult.FailedToGetSessionKey;
                }
               
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// Fire-and-forget: any exception is printed to the console and nothing is reported to the
        /// caller.
        /// </summary>
        public static void SignOut(string sessionKey)
        {
            RestService service = new RestService(Settings.Shared.Endpoint);

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("session_key", sessionKey);

            try
            {
                service.GetRequest("logout", parameters);
                // Ignore response and status code - assume logout always succeeds.
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }                     
        }

        /// <summary>
        /// On success this method also writes to the local store: it updates or creates the
        /// Challenge for the cached signed-in user. Only the Result reaches the caller, not the
        /// challenge itself.
        /// </summary>
        public static GetChallengeResult GetCurrentChallenge(string sessionKey)
        {
            WebService.GetChallengeResult result = new GetChallengeResult();
            result.Result = WebServiceResult.Success;

            RestService service = new RestService(Settings.Shared.Endpoint);

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("session_key", sessionKey);

            RequestResult requestResult = service.GetRequest("challenge/active", parameters);

            if (requestResult.StatusCode == StatusCode.Success)
            {
                // process

                JObject challengeContainer = JObject.Parse(requestResult.Response);
                // The challenge is read from the "challenge" property of the top-level object, not
                // from the root.
                JToken challengeJson = challengeContainer["challenge"];

                WebService.ChallengeDto challengeResponse = JsonConvert.DeserializeObject<WebService.ChallengeDto>(challengeJson.ToString());

                Logger.Trace("Challenge JSON:  {0}", challengeJson);

                if (challengeResponse != null)
                {
                    
                    string username = Security.GetCurrentSignedInUser().Username;

                    // Epoch seconds are added to midnight on 1970-01-01, e.g. StartDate 86400
                    // gives 1970-01-02 00:00.
                    DateTime start = new DateTime(1970, 01, 01);
                    start = start.AddSeconds(challengeResponse.StartDate);

                    DateTime end = new DateTime(1970, 01, 01);
                    end = end.AddSeconds(challengeResponse.EndDate);

                    Challenge challenge = Challenge.Find(username, challengeResponse.ChallengeId);

                    // An existing record keeps its start, end and step fields, so only name,
                    // description and distance follow the server; start and end are used only when
                    // the record is created.
                    if (challenge != null)
                    {
                        challenge.Name = challengeResponse.Name;
                        challenge.Description = challengeResponse.Description;
                        challenge.TargetDistanceInMiles = challengeResponse.Distance;
                        challenge.Save();
                    }
                    else
                    {
                        challenge = Challenge.CreateNew(challengeResponse.ChallengeId, challengeResponse.Name, challengeResponse.Description, start, end, challengeResponse.Distance, username);
                        challenge.Save();
                    }
                }
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// Sends only the session key to the route held in serviceUrl; iOSValue and androidValue
        /// are not included in the request.
        /// </summary>
        public static SettingResult SetDeviceSensitivity(string sessionKey, string iOSValue, string androidValue)
        {
            RestService service = new RestService(Settings.Shared.Endpoint);
            WebService.SettingResult result = new SettingResult();
            result.Result = WebServiceResult.Success;

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("session_key", sessionKey);

            string serviceUrl = string.Format ( "url");

            RequestResult requestResult = service.PostRequest(serviceUrl, parameters, ContentType.FormUrlEncoded);

            if (requestResult.StatusCode == StatusCode.Success)
            {    
                // A 200 whose status text reads "Forbidden" is still treated as Unauthorised.
                if (requestResult.StatusDescription == HttpStatusCode.Forbidden.ToString())
                {
                    result.Result = WebServiceResult.Unauthorised;
                }
                else
                {
                    result.Result = WebServiceResult.Success;
                }
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// Posts the step count to the challenge's contribute route and reads back how many steps
        /// the server accepted.
        /// </summary>
        public static SubmitStepsResult SubmitStepCount(string sessionKey, int challengeId, int stepCount)
        {
            RestService service = new RestService(Settings.Shared.Endpoint);
            WebService.SubmitStepsResult result = new SubmitStepsResult();
            result.Result = WebServiceResult.Success;

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("session_key", sessionKey);
            parameters.Add("steps", stepCount.ToString()); 

            string serviceUrl = string.Format("challenge/{0}/contribute", challengeId);

            RequestResult requestResult = service.PostRequest(serviceUrl, parameters, ContentType.FormUrlEncoded);

            if (requestResult.StatusCode == StatusCode.Success)
            {
              
                // Same Forbidden-text check as SetDeviceSensitivity.
                if (requestResult.StatusDescription == HttpStatusCode.Forbidden.ToString())
                {
                    result.Result = WebServiceResult.Unauthorised;
                }
                else
                {
                    result.Result = WebServiceResult.Success;

                    try
                    {
                        // The count is taken after the first colon, up to the next space, with
                        // quotes removed. A body like {"steps":"500 steps"} splits into {"steps"
                        // and "500 steps"}, then gives "500, then 500.
                        string[] separator = { ":" };
                        string[] results =  requestResult.Response.Split(separator, StringSplitOptions.RemoveEmptyEntries);

                        string[] separator2 = { " " };
                        string[] strlist = results[1].Split(separator2, StringSplitOptions.RemoveEmptyEntries);

                        string countString = strlist[0].Replace("\"", string.Empty);

                        result.StepsContributed = Convert.ToInt32 (countString);
                    }
                    catch (Exception ex)
                    {
                        // Fewer than two parts, an empty piece or a non-numeric count all end up
                        // here, so the submission reports ServerError and SyncTask leaves Steps
                        // unsent.
                        Logger.Trace("Failed to Submit Steps:  {0}", ex);
                        result.Result = WebServiceResult.ServerError;
                    }

                }
            }
            else
            {
                result.Result = GetWebServiceResult(requestResult.StatusCode);
            }


            return result;
        }
    }

    /// <summary>
    /// Console logger; the Trace overloads format their arguments with string.Format before
    /// writing.
    /// </summary>
    public class Logger
    {
        public Logger()
        {
        }

        enum LogLevel
        {
            Fatal,
            Error,
            Warn,
            Info,
            Debug,
            Trace
        }

        /// <summary>
        /// Every level, Trace included, currently ends up as one Console.WriteLine.
        /// </summary>
        public static void Trace(string message)
        {
            LogMessage(message, LogLevel.Trace);
        }

        /// <summary>
        /// The message is a composite format string, so a literal brace in it must be doubled or
        /// string.Format throws.
        /// </summary>
        public static void Trace(string message, object arg1)
        {
            Trace(string.Format(message, arg1));
        }

        public static void Trace(string message, object arg1, object arg2)
        {
            Trace(string.Format(message, arg1, arg2));
        }

        public static void Trace(string message, object arg1, object arg2, object arg3)
        {
            Trace(string.Format(message, arg1, arg2, arg3));
        }

        /// <summary>
        /// The Trace case and the default case do the same thing.
        /// </summary>
        static void LogMessage(string message, LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    Console.WriteLine(message);
                    break;

                default:
                    Console.WriteLine(message);
                    break;
            }
        }
    }

    /// <summary>
    /// Access to the SQLite file yeti.db in the user's Personal folder, with versioned schema
    /// migrations.
    /// </summary>
    public class Database
    {
        public Database()
        {            
        }

        /// <summary>
        /// Returns an unopened connection; callers open and close it. Migrations run only when the
        /// file did not exist, so an existing file is never migrated from here.
        /// </summary>
        public static SqliteConnection GetConnection()
        {            
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string database = Path.Combine (path, "yeti.db");

            Logger.Trace( "DB Path: {0}", path);

            bool exists = File.Exists(database);

            if (!exists)
            {
                // The file is created before RunMigrations because GetVersion calls back into
                // GetConnection. With the file present that call skips this branch instead of
                // recursing.
                SqliteConnection.CreateFile(database);
                RunMigrations();
            }

            SqliteConnection connection = new SqliteConnection("Data Source=" + database);
            return connection;
        }

        /// <summary>
        /// Opens a connection, runs one statement and always closes it. Errors are printed and
        /// swallowed, so callers can't tell whether the write happened.
        /// </summary>
        public static void WriteCommand(string query)
        {
            SqliteConnection connection = GetConnection();

            try
            {
                connection.Open();

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            { 
                Console.WriteLine(ex); 
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }
        /// <summary>
        /// Removes the database file if it exists; the next GetConnection recreates it and runs the
        /// migrations.
        /// </summary>
        public static void Delete()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string database = Path.Combine(path, "yeti.db");
          
            Logger.Trace("DB Path: {0}", path);

            bool exists = File.Exists(database);

            if (exists)
            {
                File.Delete(database);
            }
        }
       
        public static int GetVersion()
        {
            SqliteConnection connection = GetConnection();

            try
            {
                connection.Open();

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA user_version";

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            return 0;
                        }

                        while (reader.Read())
                        {
                            // Returning from inside the using blocks and the try still runs the
                            // finally, which closes the connection.
                            return reader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                Logger.Trace("DB Failed to get Version: {0}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return 0;
        }

        /// <summary>
        /// The number is formatted into the statement text, and the write goes through
        /// WriteCommand, so a failure is only printed.
        /// </summary>
        public static void SetVersion (int versionNumber)
        {
            string query = string.Format("PRAGMA user_version = {0}", versionNumber);
            WriteCommand(query);
        }

        /// <summary>
        /// Steps are chained from the stored version upward: 0 runs UpdateToVersion1 and then falls
        /// to case 1, and 1 runs only UpdateToVersion2. Any other version does nothing.
        /// </summary>
        public static void RunMigrations()
        {
            int currentVersion = GetVersion();

            switch (currentVersion)
            {
                case 0:
                    UpdateToVersion1();
                    goto case 1;

                case 1:
                    UpdateToVersion2();
                    break;
            }
        }

        /// <summary>
        /// The IF NOT EXISTS clauses make a repeat run leave existing tables and data in place; the
        /// version is set to 1 only after all three statements.
        /// </summary>
        static void UpdateToVersion1()
        {
            // Challenges is keyed by ChallengeId alone, and Username is an ordinary column.
            string query = "CREATE TABLE IF NOT EXISTS Challenges (ChallengeId INTEGER PRIMARY KEY, Name TEXT, Description TEXT, Starts TEXT, Ends TEXT, TargetDistanceInMiles INTEGER, DateStarted TEXT, DateCompleted TEXT, Steps INTEGER, StepsRecorded INTEGER, Username TEXT, Status TEXT );";
            WriteCommand(query);

            query = "CREATE TABLE IF NOT EXISTS Users (Username TEXT PRIMARY KEY, SessionKey TEXT, IsAuthenticated INTEGER );";
            WriteCommand(query);

            query = "CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT );";
            WriteCommand(query);

            // Set Db version.
            SetVersion(1);

            Logger.Trace("Updated DB to Version 1");
        }

        /// <summary>
        /// Called for versions 0 and 1; its body is empty and it does not set a version.
        /// </summary>
        static void UpdateToVersion2()
        {
        }
    }

}
