/*
 * Sends email to given recipients, or through a configuration location plus extra recipients.
 * Attachments default to null.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    public interface IEmailService
    {
        string SendMessage(string[] to, string subject, string message, string[] attachments = null);

        string SendMessageWithConfig(string configLocation, string[] additionalTo, string subject, string message, string[] attachments = null);
    }
}
