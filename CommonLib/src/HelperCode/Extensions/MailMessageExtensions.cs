/*
 * Converts a MailMessage to .eml text: SmtpClient in pickup-directory mode writes the message to a
 * local file instead of contacting the host, and the file is then read back.
 */
using System;
using System.IO;
using System.Net.Mail;

namespace CommonLib.HelperCode.Extensions
{
    public static class MailMessageExtensions
    {
        public static string ToEml(this MailMessage message)
        {
            var smtpClient = new SmtpClient("mysmtphost") { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory };
            var tempFileName = Path.GetTempFileName();
            // The temp file's name, minus .tmp, gives a fresh directory path.
            var pickupDirectory = tempFileName.Replace(".tmp", "");
            File.Delete(tempFileName);
            smtpClient.PickupDirectoryLocation = pickupDirectory;
            Directory.CreateDirectory(pickupDirectory);
            smtpClient.Send(message);

            var emlContent = File.ReadAllText(Directory.GetFiles(pickupDirectory)[0]);
            Directory.Delete(pickupDirectory, recursive: true);

            return emlContent;
        }
    }
}
