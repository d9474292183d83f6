using System;
using System.Linq;
using BitFactory.Logging;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;

namespace RENRITIA.Library
{
    /// <summary>
    /// Sends text messages as short mails to SMS gateway addresses, held back once the limits are reached.
    /// </summary>
    public static class ScriptingSMSLibrary
    {
        const string LogCategory = "ScriptingSMSLibrary";
        const int MaxLength = 160;

        static ScriptingSMSLibrary()
        {
            MaxMessagesPerMinute = 5;
            MaxMessagePerHour = 30;
            MaxMessagesPerDay = 100;
            State = new SmsState();
        }

        public static long MaxMessagesPerMinute { get; set; }

        public static long MaxMessagePerHour { get; set; }

        public static long MaxMessagesPerDay { get; set; }

        public static SmsState State { get; private set; }

        /// <summary>
        /// Sends a text to the given gateway addresses.
        /// </summary>
        /// <returns>the error text, or empty when the message went out</returns>
        public static string SendMessage(IEmailService mail, string[] to, string text)
        {
            if (to == null || to.All(string.IsNullOrWhiteSpace))
                return "No SMS addresses";
            lock (State)
            {
                if (State.IsAtLimitCheck())
                {
                    ConfigLogger.Instance.LogWarning(LogCategory, "SMS limit reached, message held back: " + text);
                    return "SMS limit reached";
                }
                State.RequestHistory.Add(DateTime.UtcNow);
            }
            text = text ?? "";
            return mail.SendMessage(to, "", text.Length > MaxLength ? text.Substring(0, MaxLength) : text);
        }
    }
}
