/*
 * Sends mail through SmtpMailer to a local aiosmtpd server started with Python, then checks the
 * server's output for the subject. It also checks that an invalid sender address gives
 * InvalidFromAddress.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using LorriNor.Core.Services.Mail;
using Xunit;

namespace Yeti.Tests
{
    public class MailTests
    {
        [Fact]
        public void SendEmailDeliversToAnSmtpServer()
        {
            int port = RestServiceTests.FreePort();
            StringBuilder printed = new StringBuilder();
            // -u keeps Python's output unbuffered so each line reaches the handler below promptly.
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process server = Process.Start(info))
            {
                // Output arrives on another thread, so the buffer is locked on every append and
                // every read.
                server.OutputDataReceived += (s, e) => { lock (printed) printed.AppendLine(e.Data); };
                server.BeginOutputReadLine();
                // The error stream is read too, with no handler, so a redirected stream that
                // nobody reads cannot fill up and stall the server.
                server.BeginErrorReadLine();
                try
                {
                    Phone.WaitUntil(() => Listening(port), "the SMTP server never listened");
                    SmtpConnection connection = new SmtpConnection { Host = "127.0.0.1", Port = port, Username = "walker", Password = "secret", FromEmail = "walker@example.com", Timeout = 10000 };
                    SmtpMailer mailer = new SmtpMailer(connection);

                    Assert.Equal(SendStatus.Success, mailer.SendEmail("friend@example.com", "Weekly steps", "12000 steps this week"));
                    Phone.WaitUntil(() => { lock (printed) return printed.ToString().Contains("Subject: Weekly steps"); }, "the SMTP server never printed the subject");

                    // The mailer sees this change to the same connection object, so the next send
                    // reports the bad sender.
                    connection.FromEmail = "not an address";
                    Assert.Equal(SendStatus.InvalidFromAddress, mailer.SendEmail("friend@example.com", "Weekly steps", "body"));
                }
                finally
                {
                    // The server is killed in finally so that a failed assertion does not leave it
                    // running.
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// Returns true once a TCP connection to the port succeeds. A refusal throws
        /// SocketException and gives false, so WaitUntil keeps polling.
        /// </summary>
        static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
