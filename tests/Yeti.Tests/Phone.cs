using System;
using System.IO;
using System.Net;
using System.Threading;
using AndroidHost;
using LorriNor.Core;
using Xunit;

namespace Yeti.Tests
{
    /// <summary>
    /// The app started on the stand-in host from a clean database, driven by the host's commands;
    /// with a back end, the stand-in server runs in-process and the app reaches it by proxy.
    /// </summary>
    sealed class Phone : IDisposable
    {
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _printed = new StringWriter();
        readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;
        public readonly YetiServer.Server Server;

        public Phone(bool backEnd = true)
        {
            Database.Delete();
            Settings.Shared.IsMiles = false;
            Settings.Shared.IsAutoSync = false;
            int port = RestServiceTests.FreePort();
            if (backEnd)
                Server = new YetiServer.Server(port);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            Console.SetOut(TextWriter.Synchronized(_printed));
            Host.Start(typeof(Yeti.Android.SplashActivity).Assembly);
        }

        public string Printed
        {
            get { return _printed.ToString(); }
        }

        /// <summary>Runs the commands and gives back what they printed.</summary>
        public string Do(params string[] commands)
        {
            int from = Printed.Length;
            foreach (string command in commands)
                Host.Execute(command);
            return Printed.Substring(from);
        }

        public void SignIn(string email, string password)
        {
            Do("type TextBoxEmail " + email, "type TextBoxPassword " + password, "click ButtonSignIn");
        }

        /// <summary>Waits until the app has printed text since from (the Steps tab refreshes each second).</summary>
        public string WaitFor(string text, int from = 0, bool screen = false)
        {
            string printed = null;
            WaitUntil(() => (printed = screen ? Do("screen") : Printed.Substring(from)).Contains(text), "never printed: " + text);
            return printed;
        }

        /// <summary>Polls the condition for up to ten seconds.</summary>
        public static void WaitUntil(Func<bool> condition, string failure)
        {
            DateTime until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, failure);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Security.SignOutCurrentSignedInUser();
            Console.SetOut(_console);
            WebRequest.DefaultWebProxy = _proxy;
            if (Server != null)
                Server.Dispose();
        }
    }
}
