/*
 * Sends one plain email through SmtpClient using the settings of an ISmtpConnection, and returns a
 * SendStatus instead of throwing. Addresses are parsed first; then a message and a per-call client
 * are built, sent and disposed.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace LorriNor.Core.Services.Mail
{	
	public interface ISmtpMailer
	{
		SendStatus SendEmail(string toAddress, string subject, string body);
	}
	
	public enum SendStatus
	{
		Success,
		InvalidHost,
		InvalidFromAddress,
		InvalidUsername,
		InvalidPassword,
		TimedOut,
		Failed
	}

	public class SmtpMailer : ISmtpMailer
	{
		ISmtpConnection _smtpConnection;
		
		public SmtpMailer(ISmtpConnection smtpConnection)
		{
			_smtpConnection = smtpConnection;
		}
		
		public SendStatus SendEmail(string toAddress, string subject, string body)
		{
			MailAddress fromAddressEx;
			MailAddress toAddressEx;
			
			// A malformed sender address and a malformed recipient address both return
			// InvalidFromAddress.
			try
			{
				fromAddressEx = new MailAddress(_smtpConnection.FromEmail);
				toAddressEx = new MailAddress(toAddress);
			}
			catch(Exception)
			{		
				return SendStatus.InvalidFromAddress;
			}
			
			using(MailMessage mm = new MailMessage())
			{
				mm.From = fromAddressEx;
				mm.To.Add(toAddressEx.Address);
				mm.Subject = subject;
				mm.Body = body;
			
				SmtpClient smtpClient = new SmtpClient(_smtpConnection.Host, _smtpConnection.Port);
				smtpClient.Credentials = new NetworkCredential(_smtpConnection.Username, _smtpConnection.Password);
				smtpClient.Timeout = _smtpConnection.Timeout;
		
				try
				{
					smtpClient.Send(mm);
					return SendStatus.Success;
				}
				catch (Exception ex)
				{
					// Only this exact timeout message text maps to TimedOut. Any other send error
					// falls through to Failed below.
					switch(ex.Message)
					{
						case "The operation has timed out.":
							return SendStatus.TimedOut;
					}
				}
				finally
				{
					smtpClient.Dispose();
				}
			}
			
			return SendStatus.Failed;	
		}
	}
}
