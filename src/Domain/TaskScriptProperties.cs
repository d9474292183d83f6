/*
 * Task settings on top of EventProperties; by default the task runs every 60 seconds, does not run
 * at startup, and uses C#.
 */
namespace RENRITIA.Library.Domain
{
    public class TaskScriptProperties : EventProperties
    {
        public TaskScriptProperties()
        {
            IntervalInSeconds = 60;
            ExecuteOnStartup = false;
            Language = ScriptLanguageEnum.CSharp;
        }

        public int IntervalInSeconds { get; set; }

        public bool ExecuteOnStartup { get; set; }

        public bool RunTaskAtIntervalOnly { get; set; }
    }
}
