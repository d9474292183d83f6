/*
 * Sends mail over SMTP with settings read from a JSON file, either the one the app settings name
 * or one the caller passes. Both public senders resolve a configuration and hand it to Send, which
 * reports the outcome as text: empty on success, otherwise the reason.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using BitFactory.Logging;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using Newtonsoft.Json;

namespace RENRITIA.Library
{
    /// <summary>
    /// Sends mail by SMTP with a MailConfiguration JSON file; the program's own is named by the MailConfigurationFile appSetting.
    /// </summary>
    public class ScriptingEmailLibrary : IEmailService
    {
        const string LogCategory = "ScriptingEmailLibrary";

        /// <summary>
        /// Null when the appSetting is missing, which ReadConfiguration treats as no file.
        /// </summary>
        public static string ConfigurationFile
        {
            get { return ConfigurationManager.AppSettings["MailConfigurationFile"]; }
        }

        public static T ReadConfiguration<T>(string configLocation) where T : MailConfiguration, new()
        {
            if (string.IsNullOrEmpty(configLocation) || !File.Exists(configLocation))
                return new T();
            // A missing file, an empty path or JSON null all yield default settings; the type
            // parameter lets NotificationConfigEx read the same file together with its extra SMS
            // list.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(configLocation)) ?? new T();
        }

        public string SendMessage(string[] to, string subject, string message, string[] attachments = null)
        {
            return Send(ReadConfiguration<MailConfiguration>(ConfigurationFile), to, subject, message, attachments);
        }

        public string SendMessageWithConfig(string configLocation, string[] additionalTo, string subject, string message, string[] attachments = null)
        {
            var config = ReadConfiguration<MailConfiguration>(configLocation);
            // Recipients from the file come first, then the extra ones; a null extra list adds
            // none.
            return Send(config, config.MailTo.Concat(additionalTo ?? new string[0]).ToArray(), subject, message, attachments);
        }

        /// <summary>
        /// Sends one mail.
        /// </summary>
        /// <returns>the error text, or empty when the mail went out</returns>
        private static string Send(MailConfiguration config, string[] to, string subject, string message, string[] attachments)
        {
            // Disabled settings return a reason without contacting any server.
            if (!config.Enable)
                return "Mail is not enabled";
            try
            {
                using (var mail = new MailMessage())
                using (mail.Attachments) // Mono's MailMessage.Dispose leaves the attachment files open
                using (var client = new SmtpClient(config.MailServer, config.Port ?? 25))
                {
                    mail.From = new MailAddress(config.MailFrom);
                    // Blank addresses are dropped and the rest trimmed before they are added.
                    foreach (var address in to.Where(a => !string.IsNullOrWhiteSpace(a)))
                        mail.To.Add(address.Trim());
                    mail.Subject = subject;
                    mail.Body = message;
                    foreach (var file in attachments ?? new string[0])
                        mail.Attachments.Add(new Attachment(file));
                    client.EnableSsl = config.EnableSsl;
                    // Credentials are attached only when a user name is set; otherwise the client
                    // sends without them.
                    if (!string.IsNullOrEmpty(config.UserName))
                        client.Credentials = new NetworkCredential(config.UserName, config.Password);
                    client.Send(mail);
                }
                return "";
            }
            catch (Exception ex)
            {
                // Every failure, from a bad address to an unreadable attachment or a refusing
                // server, is logged and returned as its message instead of thrown.
                ConfigLogger.Instance.LogError(LogCategory, ex);
                return ex.Message;
            }
        }
    }
}
