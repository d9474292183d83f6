/*
 * Builds one failure event per call and hands the same event first to the host's mail sender and
 * then to its SMS sender.
 */
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;

namespace RENRITIA.Library
{
    /// <summary>
    /// Raises failure notifications (mail and SMS) through the host.
    /// </summary>
    public class NotificationService
    {
        private readonly IScriptingManagerHost _Host;
        private readonly string _Category;

        public NotificationService(IScriptingManagerHost host, string category)
        {
            _Host = host;
            _Category = category;
        }

        public void InvokeNotification(string name, string text)
        {
            // The subject prefixes the name with the category, e.g. category Billing and name
            // Timeout give Billing: Timeout.
            var failureEvent = new FailureEvent { Name = name, Subject = _Category + ": " + name, Message = text };
            _Host.SendEmail(failureEvent);
            _Host.SendSMS(failureEvent);
        }
    }
}
