/*
 * Tests the mail and SMS libraries. The two mail tests write a JSON mail configuration, send
 * through ScriptingEmailLibrary to the local test SMTP server and then look for the message in
 * that server's maildir. The notification and SMS tests instead use Recorder, which stands in for
 * both the scripting host and the email service and records what would be sent. The SMS test seeds
 * the library's static request history and clears it afterwards, because that state is shared by
 * every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using Xunit;

namespace RENRITIA.Library.Tests
{
    /// <summary>
    /// Mail goes to the SMTP server that stubs/with-servers.sh runs on 127.0.0.1:2525 into SMTP_MAILDIR.
    /// </summary>
    public class MailTests
    {
        /// <summary>
        /// Only the sending members record; every other member throws, so a call the tests don't
        /// expect fails them.
        /// </summary>
        class Recorder : IScriptingManagerHost, IEmailService
        {
            public readonly List<string> Sent = new List<string>();
            public bool SendEmail(FailureEvent args) { Sent.Add("mail " + args.Subject + " " + args.Message); return true; }
            public void SendSMS(FailureEvent fe) { Sent.Add("sms " + fe.Subject + " " + fe.Message); }
            /// <summary>
            /// Records recipients joined by commas, a space, the subject, a space and the message,
            /// so an empty subject shows as two spaces.
            /// </summary>
            public string SendMessage(string[] to, string subject, string message, string[] attachments = null) { Sent.Add(string.Join(",", to) + " " + subject + " " + message); return ""; }
            public string SendMessageWithConfig(string configLocation, string[] additionalTo, string subject, string message, string[] attachments = null) => throw new NotImplementedException();
            public bool IsSystemReady() => throw new NotImplementedException();
            public bool ScriptExists(string name) => throw new NotImplementedException();
            public object ExecuteScript(string name, string context, object arguments) => throw new NotImplementedException();
            public void SendMessage(string source, string name, string message, string args = "") => throw new NotImplementedException();
            public void CreateMessage(string source, string name, string message, string args = "") => throw new NotImplementedException();
            public void LogMessage(ScriptLogMessageArgs msg) => throw new NotImplementedException();
            public void CreateTransactionEntry(TransactionEntry entry) => throw new NotImplementedException();
            public void SetInformationStatistics(string key, object stats) => throw new NotImplementedException();
        }

        /// <summary>
        /// Overwrites the same mailconfig.json on each call; the bool is lower-cased because JSON
        /// only accepts true and false, while ToString gives "True" or "False".
        /// </summary>
        static string WriteConfig(bool enable, int port)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailconfig.json");
            File.WriteAllText(file, "{ \"Enable\": " + enable.ToString().ToLower() + ", \"MailServer\": \"127.0.0.1\", \"Port\": " + port
                + ", \"MailFrom\": \"dispatch@example.org\", \"MailTo\": [ \"ops@example.org\" ] }");
            return file;
        }

        /// <summary>
        /// Returns the one maildir file whose text has the subject line, or null; SingleOrDefault
        /// throws if two files match, which is why subjects carry a Guid.
        /// </summary>
        static string Received(string subject)
        {
            return Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("SMTP_MAILDIR"), "new"))
                .Select(File.ReadAllText).SingleOrDefault(a => a.Contains("Subject: " + subject));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MailReachesTheServerWithItsAttachment(bool withConfig)
        {
            var config = WriteConfig(true, 2525);
            var attachment = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report.txt");
            File.WriteAllText(attachment, "report line");
            var subject = "Report " + Guid.NewGuid();
            // The setting is pointed at this configuration for the send and restored straight
            // after it, before any assertion can fail.
            var old = AuthTests.SetAppSetting("MailConfigurationFile", config);
            var mail = new ScriptingEmailLibrary();
            // With a configuration, ops comes from its MailTo and extra is added; without one,
            // both are given directly, and both cases must produce the same recipient line.
            var error = withConfig
                ? mail.SendMessageWithConfig(config, new[] { "extra@example.org" }, subject, "Body text", new[] { attachment })
                : mail.SendMessage(new[] { "ops@example.org", "extra@example.org" }, subject, "Body text", new[] { attachment });
            AuthTests.SetAppSetting("MailConfigurationFile", old);

            Assert.Equal("", error);
            var received = Received(subject);
            Assert.Contains("X-MailFrom: dispatch@example.org", received);
            Assert.Contains("X-RcptTo: ops@example.org, extra@example.org", received);
            Assert.Contains("Body text", received);
            Assert.Contains("filename=" + Path.GetFileName(attachment), received);
            // The attachment travels base64-encoded, so its expected text is the base64 of the
            // ASCII bytes of its content.
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("report line")), received);
        }

        /// <summary>
        /// One configuration is disabled, the other points at port 1, where the test server does
        /// not listen; both must return an error text instead of throwing.
        /// </summary>
        [Theory]
        [InlineData(false, 2525)]
        [InlineData(true, 1)]
        public void MailThatDoesNotGoOutComesBackAsItsError(bool enable, int port)
        {
            var subject = "Report " + Guid.NewGuid();
            // A null list of additional recipients is accepted.
            var error = new ScriptingEmailLibrary().SendMessageWithConfig(WriteConfig(enable, port), null, subject, "Body text");

            Assert.NotEqual("", error);
            Assert.Null(Received(subject));
        }

        [Fact]
        public void NotificationSendsMailAndSms()
        {
            var host = new Recorder();
            new NotificationService(host, "MsMqDataSource").InvokeNotification("$MSMQ_LISTEN_FAILED_Orders", "Could not listen");

            // The subject is the source name given to the constructor, a colon and the event name;
            // mail is sent before SMS.
            Assert.Equal(new[] { "mail MsMqDataSource: $MSMQ_LISTEN_FAILED_Orders Could not listen", "sms MsMqDataSource: $MSMQ_LISTEN_FAILED_Orders Could not listen" }, host.Sent);
        }

        /// <summary>
        /// The rows only bound the limits: 5 sends just now hold the next SMS back, 5 sends 2
        /// minutes ago don't; 100 sends 600 minutes ago do, 100 sends 1500 minutes (over a day) ago
        /// don't; 30 sends 30 minutes ago do.
        /// </summary>
        [Theory]
        [InlineData(2, 5, false)]
        [InlineData(1500, 100, false)]
        [InlineData(0, 5, true)]
        [InlineData(30, 30, true)]
        [InlineData(600, 100, true)]
        public void SmsHeldBackOnceALimitIsReached(int minutesAgo, int alreadySent, bool heldBack)
        {
            // RequestHistory is static, so each case seeds it with alreadySent identical
            // timestamps and the finally block empties it for the next case.
            ScriptingSMSLibrary.State.RequestHistory.AddRange(Enumerable.Repeat(DateTime.UtcNow.AddMinutes(-minutesAgo), alreadySent));
            var gateway = new Recorder();
            try
            {
                // The text is 200 characters long, but the expected record below holds 160, with
                // two spaces after the recipient, so the library cuts the text and passes an empty
                // subject.
                var error = ScriptingSMSLibrary.SendMessage(gateway, new[] { "5550100@sms.example.org" }, new string('x', 200));

                // Held back means a non-empty error and nothing handed to the gateway.
                Assert.Equal(heldBack, error != "");
                Assert.Equal(heldBack ? new string[0] : new[] { "5550100@sms.example.org  " + new string('x', 160) }, gateway.Sent);
            }
            finally
            {
                ScriptingSMSLibrary.State.RequestHistory.Clear();
            }
        }
    }
}
