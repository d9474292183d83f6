using System.Collections.Generic;

namespace RENRITIA.Library.Domain
{
    public class MailConfiguration
    {
        /// <summary>
        /// Defaults are port 25 without SSL and an empty recipient list. Enable starts false, so
        /// mail is off until it is set.
        /// </summary>
        public MailConfiguration()
        {
            Port = 25;
            EnableSsl = false;
            MailTo = new List<string>();
        }

        /// <summary>
        /// AutoOnOff switch
        /// </summary>
        public bool Enable { get; set; }
        
        /// <summary>
        /// SMTP SERVICE
        /// </summary>
        public string MailServer { get; set; }

        /// <summary>
        /// Sender
        /// </summary>
        public string MailFrom { get; set; }

        /// <summary>
        /// List of targets
        /// </summary>
        public List<string> MailTo { get; set; }

        /// <summary>
        /// Smtp Port
        /// </summary>
        public int? Port { get; set; }
        
        /// <summary>
        /// SMTP SSL Capable server
        /// </summary>
        public bool EnableSsl { get; set; }

        /// <summary>
        /// SMTP User Name
        /// </summary>
        public string UserName { get; set; }
                
        /// <summary>
        /// SMTP Password
        /// </summary>
        public string Password { get; set; }
    }
}
