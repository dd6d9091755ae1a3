using System.Diagnostics;
using System.Net;
using System.Net.Mail;

namespace BaseLib.Util
{
    public static class NetworkingUtils
    {
        /// <summary>
        /// Sends a mail through the SMTP host, logging in as from with the password when one is
        /// given; attachment may be null.
        /// </summary>
        public static void SendEmail(string to, string subject, string body, string attachment, string smtpHost, string from, string password)
        {
            using (var message = new MailMessage(from, to, subject, body))
            using (var client = new SmtpClient(smtpHost))
            {
                if (attachment != null)
                {
                    message.Attachments.Add(new Attachment(attachment));
                }
                if (!string.IsNullOrEmpty(password))
                {
                    client.Credentials = new NetworkCredential(from, password);
                    client.EnableSsl = true;
                }
                client.Send(message);
            }
        }

        /// <summary>
        /// Opens the url in the default browser; failures are ignored.
        /// </summary>
        public static void TryOpenUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
