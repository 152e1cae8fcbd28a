/*
 * Holds SMTP settings, defaulting to port 25 and a 60000 ms timeout; host, credentials and sender
 * start null.
 */
namespace LorriNor.Core.Services.Mail
{	
	public class SmtpConnection : ISmtpConnection
	{
		private int _port = 25;
		private int _timeout = 60000;

		public string Host { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string FromEmail { get; set; }
		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}
		public int Timeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}		
	}
}
