/*
 * Holds per-event script settings: language, failure notification targets, flags that suppress
 * email or SMS, and extra usings and references. The constructor defaults to C# with empty arrays,
 * so the arrays are not null unless a caller sets them so.
 */
namespace RENRITIA.Library.Domain
{
    public class EventProperties
    {
        public EventProperties()
        {
            Language = ScriptLanguageEnum.CSharp;
            AdditionalReferences = new string[0];
            AdditionalUsings = new string[0];
        }
        public ScriptLanguageEnum Language { get; set; }
        public string NotifyOnFailure { get; set; }
        public string SMSNotifyOnFailure { get; set; }
        public bool SupressEmailNotify { get; set; }
        public bool SupressSMSNotify { get; set; }

        public string[] AdditionalUsings { get; set; }
        public string[] AdditionalReferences { get; set; }
    }
}
