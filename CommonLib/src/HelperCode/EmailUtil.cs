/*
 * Sends an HTML email over SMTP with SSL, using host, port and credentials that are read from app
 * settings on each access. Recipient and BCC strings are split into addresses and filtered by a
 * syntax check; when no recipient survives, nothing is sent and a trace is logged. A configured
 * global BCC is added unless it is already a direct recipient, and the extra BCCs skip anyone
 * already in To or equal to the global one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using CommonLib.HelperCode;
using Microsoft.ApplicationInsights.DataContracts;

namespace CommonLib.HelperCode
{
	public class EmailUtil
	{
		private string _adminEmailAddress => ConfigurationManager.AppSettings["AdminEmailAddress"];

		private string _globalBCC => ConfigurationManager.AppSettings["GlobalBccEmailAddress"];

		private string _emailSmtpHost => ConfigurationManager.AppSettings["EmailSmtpHost"];
		private int _emailSmtpPort => Convert.ToInt32(ConfigurationManager.AppSettings["EmailSmtpPort"]);
		private string _emailUsername => ConfigurationManager.AppSettings["EmailUsername"];
		private string _emailPassword => ConfigurationManager.AppSettings["EmailPassword"];

		public void Send(string emailAddresses, string subject, string bodyHtml, string bccEmailAddresses = "devs@company.example")
		{
			checkSettingsPopulated();
			// While a debugger is attached, every recipient is replaced by one fixed address.
			if (Debugger.IsAttached)
			{
				emailAddresses = "developer@company.example";
			}

			var emailAddress = getEmailsFromMultiEmailString(emailAddresses);

			if (emailAddress.Count > 0)
			{
				using (MailMessage mailMessage = new MailMessage
				{
					From = new MailAddress("noreply@company.example"),
					Subject = subject,
					Body = bodyHtml,
					IsBodyHtml = true,
					Sender = new MailAddress("noreply@company.example")
				})
				{
					foreach (var email in emailAddress)
					{
						mailMessage.To.Add(email);
					}

					// List.Contains compares exact strings, so an address that differs only in
					// case counts as a different address.
					if (!emailAddress.Contains(this._globalBCC))
					{
						mailMessage.Bcc.Add(this._globalBCC);
					}

					if (!string.IsNullOrEmpty(bccEmailAddresses))
					{
						var bccEmails = getEmailsFromMultiEmailString(bccEmailAddresses);
						foreach (var email in bccEmails)
						{
							if (!emailAddress.Contains(email) && email != this._globalBCC)
							{
								mailMessage.Bcc.Add(email);
							}
						}
					}

					using (SmtpClient smtpClient = new SmtpClient(this._emailSmtpHost, this._emailSmtpPort))
					{
						var networkCreds = new NetworkCredential(this._emailUsername, this._emailPassword);
						smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
						smtpClient.Credentials = networkCreds;
						smtpClient.EnableSsl = true;
						// The timeout is in milliseconds, so a send gives up after 20 seconds.
						smtpClient.Timeout = 20000;
						smtpClient.Send(mailMessage);
					}
				}
			}
			else
			{
				Console.WriteLine("The email string '" + emailAddresses + "' was no good?");
				Telemetry.TrackTrace("The email string '" + emailAddresses + "' was no good?", SeverityLevel.Error, null);
			}
		}

		private void checkSettingsPopulated()
		{
			try
			{
				var val = this._adminEmailAddress;
				val = this._globalBCC;
				val = this._emailSmtpHost;
				val = this._emailUsername;
				val = this._emailPassword;
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex, false);
				throw new InvalidDataException("Unable to find all the details to send an email successfully");
			}
		}

		private static List<string> getEmailsFromMultiEmailString(string emailString)
		{
			return emailString.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Where(e => IsEmailSyntaxValid(e)).ToList();
		}

		public static bool IsEmailSyntaxValid(string emailToValidate)
		{
			// Local part: letters, digits and _ - + . characters. Domain: dotted labels or a
			// bracketed three-part IP prefix. Ending: 2–4 letters or 1–3 digits, with an optional
			// closing bracket.
			return Regex.IsMatch(emailToValidate, @"^([a-zA-Z0-9_\-\+\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
		}
	}
}
