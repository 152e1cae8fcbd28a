namespace LorriNor.Core.Services.Mail
{	
	/// <summary>
	/// This defines the fields that we
	/// need to be able to send an email.
	/// </summary>
	public interface ISmtpConnection
	{
		/// <summary>
		/// Everything needed to build an SMTP client and a sender address for one message.
		/// </summary>
		string Host { get; set; }
		string Username { get; set; }
		string Password { get; set; }
		string FromEmail { get; set; }
		int Port { get; set; }
		int Timeout { get; set; }
	}
}
