// Stand-in for the app's two web services, which cannot be had here: the challenge API
// (Settings.Endpoint, .../api/user/) and the settings service (.../yetiservice.svc/). It is not the
// real back end: it answers the calls that LorriNor.Core's WebService makes, from the accounts and
// challenges in data.json and from the sessions, steps and sensitivities it keeps in memory. The
// app reaches it through a proxy setting (http_proxy, or WebRequest.DefaultWebProxy), keeping its
// URLs; requests are told apart by path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YetiServer
{
	public class Server : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly object _lock = new object();
		readonly DateTime _started = DateTime.UtcNow;
		readonly JArray _accounts;
		readonly JArray _challenges;
		readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
		readonly Dictionary<string, int> _steps = new Dictionary<string, int>();
		float _androidSensitivity = 0.76f;
		float _iOSSensitivity = 0.84f;

		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 1 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: YetiServer.exe <port>");
				return 2;
			}
			using (new Server(port))
			{
				Console.WriteLine("YetiServer listening on port " + port);
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}

		/// <summary>Listens on every address of this machine at port (HttpListener prefix http://+:port/).</summary>
		public Server(int port)
		{
			using (Stream stream = typeof(Server).Assembly.GetManifestResourceStream("data.json"))
			using (StreamReader reader = new StreamReader(stream))
			{
				JObject data = JObject.Parse(reader.ReadToEnd());
				_accounts = (JArray)data["accounts"];
				_challenges = (JArray)data["challenges"];
			}
			_listener.Prefixes.Add("http://+:" + port + "/");
			_listener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_listener.Close();
		}

		void Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			string body;
			using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			int status;
			string reply;
			lock (_lock)
				reply = Answer(request.HttpMethod, request.Url.AbsolutePath, Form(request.Url.Query.TrimStart('?')), body, out status);
			Console.WriteLine("{0} {1}{2} -> {3}", request.HttpMethod, request.Url.Host, request.Url.AbsolutePath, status);
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		string Answer(string method, string path, Dictionary<string, string> query, string body, out int status)
		{
			status = 200;
			Match contribute = Regex.Match(path, "^/api/user/challenge/(-?[0-9]+)/contribute$");

			if (method == "POST" && path == "/api/user/login")
			{
				Dictionary<string, string> form = Form(body);
				JToken account = Account(Value(form, "email"));
				if (account == null || Md5((string)account["password"]) != Value(form, "password"))
				{
					status = 403;
					return Message("Incorrect email or password");
				}
				string key = Guid.NewGuid().ToString("N");
				_sessions[key] = (string)account["email"];
				return JsonConvert.SerializeObject(new Dictionary<string, string> { { "message", "Signed in" }, { "session_key", key } });
			}
			if (method == "GET" && path == "/api/user/logout")
			{
				_sessions.Remove(Value(query, "session_key"));
				return Message("Signed out");
			}
			if (method == "GET" && path == "/api/user/challenge/active")
			{
				if (!_sessions.ContainsKey(Value(query, "session_key")))
				{
					status = 403;
					return Message("Session is not live");
				}
				JToken open = _challenges.FirstOrDefault(c => Day((int)c["start_day"]) <= DateTime.UtcNow && DateTime.UtcNow < Day((int)c["end_day"]));
				return new JObject { { "challenge", open == null ? (JToken)JValue.CreateNull() : Describe(open) } }.ToString(Formatting.None);
			}
			if (method == "POST" && contribute.Success)
			{
				Dictionary<string, string> form = Form(body);
				string email;
				if (!_sessions.TryGetValue(Value(form, "session_key"), out email))
				{
					status = 403;
					return Message("Session is not live");
				}
				int id = int.Parse(contribute.Groups[1].Value);
				int steps;
				if (!_challenges.Any(c => (int)c["id"] == id))
				{
					status = 404;
					return Message("No challenge " + id);
				}
				if (!int.TryParse(Value(form, "steps"), out steps) || steps < 0)
				{
					status = 400;
					return Message("steps must be a whole number");
				}
				string total = email + "/" + id;
				_steps[total] = (_steps.ContainsKey(total) ? _steps[total] : 0) + steps;
				Console.WriteLine("{0} has contributed {1} steps in all to challenge {2}", email, _steps[total], id);
				return Message(steps + " steps contributed");
			}
			if (method == "GET" && path == "/yetiservice.svc/settings")
			{
				return new JObject { { "AndroidSensitivity", _androidSensitivity }, { "IOSSensitivity", _iOSSensitivity } }.ToString(Formatting.None);
			}
			if (method == "POST" && path == "/yetiservice.svc/settings")
			{
				float android, ios;
				JObject values;
				try
				{
					values = JObject.Parse(body);
				}
				catch (JsonReaderException)
				{
					status = 400;
					return Message("The body must be a JSON object");
				}
				JToken account = Account((string)values["Username"]);
				if (account == null || Md5((string)account["password"]) != (string)values["Password"]
					|| !float.TryParse((string)values["AndroidSensitivity"], NumberStyles.Float, CultureInfo.InvariantCulture, out android)
					|| !float.TryParse((string)values["IOSSensitivity"], NumberStyles.Float, CultureInfo.InvariantCulture, out ios))
					return "false";
				_androidSensitivity = android;
				_iOSSensitivity = ios;
				Console.WriteLine("Sensitivities now Android {0}, iOS {1}", android, ios);
				return "true";
			}
			status = 404;
			return Message("Not found");
		}

		JToken Account(string email)
		{
			return _accounts.FirstOrDefault(a => string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase));
		}

		DateTime Day(int days)
		{
			return _started.AddDays(days);
		}

		JObject Describe(JToken challenge)
		{
			double start = Unix(Day((int)challenge["start_day"]));
			double end = Unix(Day((int)challenge["end_day"]));
			return new JObject
			{
				{ "id", challenge["id"] },
				{ "name", challenge["name"] },
				{ "description", challenge["description"] },
				{ "distance", challenge["distance"] },
				{ "start_date", start },
				{ "end_date", end },
				{ "duration", (int)challenge["end_day"] - (int)challenge["start_day"] },
				{ "launched_at", start }
			};
		}

		static double Unix(DateTime utc)
		{
			return Math.Floor((utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
		}

		static string Message(string message)
		{
			return new JObject { { "message", message } }.ToString(Formatting.None);
		}

		static string Value(Dictionary<string, string> values, string key)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : string.Empty;
		}

		/// <summary>Reads "k1=v1&amp;k2=v2", as a query string or a form body.</summary>
		static Dictionary<string, string> Form(string text)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int equals = pair.IndexOf('=');
				if (equals > 0)
					values[Uri.UnescapeDataString(pair.Substring(0, equals))] = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
			}
			return values;
		}

		static string Md5(string text)
		{
			using (MD5 md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
		}
	}
}
