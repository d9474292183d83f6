using System.Collections.Generic;

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// The failure notification settings: the mail settings and the SMS gateway addresses.
    /// </summary>
    public class NotificationConfigEx : MailConfiguration
    {
        public NotificationConfigEx()
        {
            SMSTo = new List<string>();
        }

        public List<string> SMSTo { get; set; }
    }
}
