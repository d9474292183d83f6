/*
 * Exercises ScriptEngine with C# and VB scripts. ScriptFixture compiles, once for the class, a
 * helper module plus a script for each of the Event, Task and Endpoint kinds and a broken script
 * per language, keeping the diagnostics by type name; the compiled code stays in ScriptEngine's
 * static caches, so tests run scripts by name alone. Logged subscribes to the static
 * LogMessageEvent for the length of one action to capture what scripts log. The last test
 * temporarily edits the loaded configuration and ScriptEngine's statics and restores both in a
 * finally block.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Scripting;
using Xunit;

namespace RENRITIA.Library.Tests
{
    /// <summary>
    /// Compiles once per language, as the service does (modules first, referenced by their cached file):
    /// a module and a script of each kind (the task script with a warning), and a script with an error on its body's second line.
    /// </summary>
    public class ScriptFixture
    {
        /// <summary>
        /// Diagnostics of each compile, keyed by type name such as "EventCSharp"; an empty list
        /// means a clean compile.
        /// </summary>
        public readonly Dictionary<string, List<CompilerError>> Errors = new Dictionary<string, List<CompilerError>>();
        /// <summary>
        /// The header, body and footer of each broken script, taken before compiling it.
        /// </summary>
        public readonly Dictionary<ScriptLanguageEnum, ScriptDefinition> Broken = new Dictionary<ScriptLanguageEnum, ScriptDefinition>();

        /// <summary>
        /// Each pair is indexed by (int)lang. The Event script splits Data on ':' and acts on the
        /// first part: status, wait, redo, ack or throw, otherwise it logs a Warning with the data
        /// in brackets. The Task script logs "alive" or "stopped", and the Endpoint script returns
        /// user, colon and content.
        /// </summary>
        static readonly Dictionary<string, string[]> Sources = new Dictionary<string, string[]>
        {
            ["EventModule"] = new[] { "namespace Helpers { public static class Ev { public static string Tag(string s) { return \"[\" + s + \"]\"; } } }",
                "Namespace Helpers\nPublic Module Ev\nPublic Function Tag(s As String) As String\nReturn \"[\" & s & \"]\"\nEnd Function\nEnd Module\nEnd Namespace" },
            ["TaskModule"] = new[] { "namespace Helpers { public static class Tk { public static string State(TaskContext c) { return c.IsTaskAlive() ? \"alive\" : \"stopped\"; } } }",
                "Namespace Helpers\nPublic Module Tk\nPublic Function State(c As TaskContext) As String\nReturn If(c.IsTaskAlive(), \"alive\", \"stopped\")\nEnd Function\nEnd Module\nEnd Namespace" },
            ["EndpointModule"] = new[] { "namespace Helpers { public static class Ep { public static string Reply(EndpointContext c) { return c.User + \":\" + c.Content; } } }",
                "Namespace Helpers\nPublic Module Ep\nPublic Function Reply(c As EndpointContext) As String\nReturn c.User & \":\" & c.Content\nEnd Function\nEnd Module\nEnd Namespace" },
            ["Event"] = new[] { "var a = Ctx.Data.Split(':');\nswitch (a[0])\n{\n" +
                "    case \"status\": Ctx.SetReturnStatus(a[1]); break;\n    case \"wait\": Ctx.ReEnqueue(TimeSpan.FromMinutes(5)); break;\n" +
                "    case \"redo\": Ctx.ReEnqueue(TimeSpan.FromMinutes(5), a[1]); break;\n    case \"ack\": Ctx.SetPendingAcknowledgement(a[1]); break;\n" +
                "    case \"throw\": throw new ApplicationException(a[1]);\n    default: LogMessage(\"Warning\", Ev.Tag(Ctx.Data)); break;\n}",
                "Dim a = Ctx.Data.Split(\":\"c)\nSelect Case a(0)\n" +
                "    Case \"status\" : Ctx.SetReturnStatus(a(1))\n    Case \"wait\" : Ctx.ReEnqueue(TimeSpan.FromMinutes(5))\n" +
                "    Case \"redo\" : Ctx.ReEnqueue(TimeSpan.FromMinutes(5), a(1))\n    Case \"ack\" : Ctx.SetPendingAcknowledgement(a(1))\n" +
                "    Case \"throw\" : Throw New ApplicationException(a(1))\n    Case Else : LogMessage(\"Warning\", Ev.Tag(Ctx.Data))\nEnd Select" },
            ["Task"] = new[] { "int unused = 1;\nLogMessage(\"Info\", Tk.State(ctx));", "Dim unused As Integer = 1\nLogMessage(\"Info\", Tk.State(ctx))" },
            ["Endpoint"] = new[] { "return Ep.Reply(Ctx);", "Return Ep.Reply(Ctx)" },
        };

        public ScriptFixture()
        {
            foreach (var lang in new[] { ScriptLanguageEnum.CSharp, ScriptLanguageEnum.VB })
            {
                foreach (var kind in new[] { "Event", "Task", "Endpoint" })
                {
                    // The module is compiled first, with no references, so that its cached
                    // assembly can be referenced.
                    var module = Type(kind + "Module", kind + "Module", lang, Sources[kind + "Module"][(int)lang]);
                    Compile(module, null);
                    // The script references only its module's file; CachedFiles is keyed by
                    // AssemblyName, e.g. "EventModuleCSharp.DispatchMessage".
                    Compile(Type(kind, kind, lang, Sources[kind][(int)lang]), ScriptEngine.CachedFiles[module.AssemblyName]);
                }
                // Named Broken, but of the Event kind; the error is on the second line of the
                // body.
                var broken = Type("Broken", "Event", lang, lang == ScriptLanguageEnum.CSharp ? "int x = 1;\nint y = ;" : "Dim x As Integer = 1\nDim y As Integer =");
                // GetScript splits the text into header, body and footer, which the line check
                // needs.
                Broken[lang] = ScriptEngine.GetScript(broken);
                Compile(broken, null);
            }
        }

        /// <summary>
        /// Names the type name plus language, e.g. "EventVB"; the serialized properties choose the
        /// language and add Helpers as a using, so scripts call Ev, Tk and Ep unqualified.
        /// </summary>
        public static DispatchMessageType Type(string name, string kind, ScriptLanguageEnum lang, string script)
        {
            var properties = new EventProperties { Language = lang, AdditionalUsings = new[] { "Helpers" } };
            return new DispatchMessageType { Name = name + lang, MessageType = kind, Script = script, Configuration = JsonConvert.SerializeObject(properties) };
        }

        /// <summary>
        /// The compiler is chosen by the name's "VB" suffix, which every fixture type carries for
        /// VB.
        /// </summary>
        void Compile(DispatchMessageType type, string module)
        {
            var text = ScriptEngine.GetScript(type).Text;
            var references = module == null ? null : new[] { module };
            Errors[type.Name] = type.Name.EndsWith("VB") ? ScriptEngine.CompileVB(type.AssemblyName, text, false, references) : ScriptEngine.Compile(type.AssemblyName, text, false, references);
        }
    }

    public class ScriptEngineTests : IClassFixture<ScriptFixture>
    {
        private readonly ScriptFixture _Fixture;

        public ScriptEngineTests(ScriptFixture fixture)
        {
            _Fixture = fixture;
        }

        /// <summary>
        /// One row per language for the theories.
        /// </summary>
        public static IEnumerable<object[]> Languages = new[] { new object[] { ScriptLanguageEnum.CSharp }, new object[] { ScriptLanguageEnum.VB } };

        /// <summary>
        /// Only the name is set; the fixture has already compiled the script under it.
        /// </summary>
        static DispatchMessageType Script(string name, ScriptLanguageEnum lang)
        {
            return new DispatchMessageType { Name = name + lang };
        }

        /// <summary>
        /// The handler is removed in finally, so a failing action leaves no handler on the static
        /// event.
        /// </summary>
        static List<ScriptLogMessageArgs> Logged(Action action)
        {
            var logged = new List<ScriptLogMessageArgs>();
            Scripting.LogMessageHandler handler = (sender, e) => logged.Add(e);
            ScriptEngine.LogMessageEvent += handler;
            try
            {
                action();
            }
            finally
            {
                ScriptEngine.LogMessageEvent -= handler;
            }
            return logged;
        }

        static DispatchMessage Run(ScriptLanguageEnum lang, string data)
        {
            // The message starts as Executing, so any status seen afterwards was set by Execute.
            var message = new DispatchMessage { Data = data, Status = StatusTypes.Executing };
            ScriptEngine.Execute(Script("Event", lang), message);
            return message;
        }

        [Theory, MemberData(nameof(Languages))]
        public void ScriptsOfEveryKindCompileAndAnEventScriptCompletesItsMessage(ScriptLanguageEnum lang)
        {
            foreach (var name in new[] { "EventModule", "Event", "TaskModule", "Task", "EndpointModule", "Endpoint" })
                Assert.Empty(_Fixture.Errors[name + lang]);

            // A script that sets no status leaves its message Complete.
            var logged = Logged(() => Assert.Equal(StatusTypes.Complete, Run(lang, "hello").Status));

            var entry = Assert.Single(logged);
            // The category is the script's type name, and Ev.Tag wraps "hello" into "[hello]".
            Assert.Equal(Tuple.Create("Event" + lang, ScriptLogSeverityEnum.Warning, (object)"[hello]"), Tuple.Create(entry.Category, entry.LogLevel, entry.LogMessage));
        }

        [Theory, MemberData(nameof(Languages))]
        public void CompileErrorsComeBackWithTheirLineInTheScriptBody(ScriptLanguageEnum lang)
        {
            var script = _Fixture.Broken[lang];
            var error = Assert.Single(_Fixture.Errors["Broken" + lang]);

            Assert.False(error.IsWarning);
            // error.Line minus (HeaderLineCount - 1) gives the line in the body, so the body's
            // first line is shared with the header's last.
            Assert.Equal(2, error.Line - (script.HeaderLineCount - 1));
            Assert.Equal(script.Text, script.Header + script.Body + script.Footer);
            // Header and body, and body and footer, each share a line, hence minus 2: e.g. 3, 2
            // and 4 lines give a total of 7.
            Assert.Equal(script.TotalLineCount, script.HeaderLineCount + script.BodyLineCount + script.FooterLineCount - 2);
            // A failed compile leaves nothing under its assembly name.
            Assert.False(ScriptEngine.Compiled.ContainsKey("Broken" + lang + ".DispatchMessage"));
            // "Other" is not a script kind, so GetScript throws.
            Assert.Throws<ApplicationException>(() => ScriptEngine.GetScript(new DispatchMessageType { Name = "X", MessageType = "Other" }));
        }

        [Theory, MemberData(nameof(Languages))]
        public void EventScriptSetsTheStatusItsMessageIsSavedWith(ScriptLanguageEnum lang)
        {
            var before = DateTime.UtcNow;

            // The status text names a StatusTypes member.
            Assert.Equal(StatusTypes.Cancelled, Run(lang, "status:Cancelled").Status);
            Assert.Equal(StatusTypes.Expired, Run(lang, "status:Expired").Status);
            var waiting = Run(lang, "wait");
            var redo = Run(lang, "redo:again");
            var pending = Run(lang, "ack:T42");

            Assert.Equal(StatusTypes.NotProcessed, waiting.Status);
            // ReEnqueue stamps five minutes from the moment the script runs, so the time falls
            // between before+5 and now+5 minutes.
            Assert.InRange(waiting.DoNotProcessUntil.Value, before.AddMinutes(5), DateTime.UtcNow.AddMinutes(5));
            // The reason given to ReEnqueue is stored as the message's Errors.
            Assert.Equal(Tuple.Create(StatusTypes.Redo, "again"), Tuple.Create(redo.Status, redo.Errors));
            Assert.InRange(redo.DoNotProcessUntil.Value, before.AddMinutes(5), DateTime.UtcNow.AddMinutes(5));
            // The acknowledgement key is stored as UserDefinedKey.
            Assert.Equal(Tuple.Create(StatusTypes.PendingAck, "T42"), Tuple.Create(pending.Status, pending.UserDefinedKey));
        }

        [Theory, MemberData(nameof(Languages))]
        public void AnErrorInAnEventScriptOrAnUnknownStatusReachesTheCaller(ScriptLanguageEnum lang)
        {
            // An exception thrown by the script reaches the caller with its message.
            Assert.Equal("boom", Assert.Throws<ApplicationException>(() => Run(lang, "throw:boom")).Message);
            // A status that names no StatusTypes member also throws.
            Assert.Equal("Not a predefined message status", Assert.Throws<ApplicationException>(() => Run(lang, "status:Bogus")).Message);
        }

        [Theory, MemberData(nameof(Languages))]
        public void TaskScriptSeesItsWaitHandleAndEndpointScriptGetsContentAndUser(ScriptLanguageEnum lang)
        {
            using (var stop = new ManualResetEvent(false))
            {
                var logged = Logged(() =>
                {
                    // With no wait handle the task counts as alive, as it does while the handle is
                    // unsignaled.
                    ScriptEngine.ExecuteTask(Script("Task", lang));
                    ScriptEngine.ExecuteTask(Script("Task", lang), stop);
                    // Once the handle is set, the next run sees the task as stopped.
                    stop.Set();
                    ScriptEngine.ExecuteTask(Script("Task", lang), stop);
                });
                Assert.Equal(new object[] { "alive", "alive", "stopped" }, logged.ConvertAll(a => a.LogMessage));
            }

            // The content and user given to ExecuteEndpoint reach the script's context.
            Assert.Equal("bob:body", ScriptEngine.ExecuteEndpoint(Script("Endpoint", lang), "body", "bob", false));
        }

        [Theory, MemberData(nameof(Languages))]
        public void InvokeScriptRunsEventTaskAndEndpointScriptsInProcess(ScriptLanguageEnum lang)
        {
            var ctx = new TaskContext();
            object endpoint = null;

            var logged = Logged(() =>
            {
                // Scripts are invoked by their type name, whatever their kind.
                ctx.InvokeScript(ctx, "Event" + lang, "hi");
                ctx.InvokeScript(ctx, "Task" + lang, "");
                endpoint = ctx.InvokeScript(ctx, "Endpoint" + lang, "body");
            });

            // The task logs "alive" because this context carries no signaled handle.
            Assert.Equal(new object[] { "[hi]", "alive" }, logged.ConvertAll(a => a.LogMessage));
            // In-process endpoint calls carry the current Windows or system user name.
            Assert.Equal(Environment.UserName + ":body", endpoint);
        }

        [Fact]
        public void InvokeScriptRefusesAnUnknownScriptExceptInDesignMode()
        {
            var ctx = new TaskContext();

            // An unknown name throws, naming the script in brackets.
            Assert.Equal("Script [Nothing] is undefined or not available", Assert.Throws<ApplicationException>(() => ctx.InvokeScript(ctx, "Nothing", "")).Message);
            ctx.IsDesignMode = true;
            // In design mode an unknown script returns "" instead.
            Assert.Equal("", ctx.InvokeScript(ctx, "Nothing", ""));
        }

        [Fact]
        public void ARecompiledTaskScriptRunsItsNewCode()
        {
            var logged = Logged(() =>
            {
                foreach (var text in new[] { "first", "second" })
                {
                    // Same name twice, so the second compile replaces the first under one assembly
                    // name; without a configuration the script is C#.
                    var task = new DispatchMessageType { Name = "Again", MessageType = "Task", Script = "LogMessage(\"Info\", \"" + text + "\");" };
                    ScriptEngine.Compile(task.AssemblyName, ScriptEngine.GetScript(task).Text, false, null);
                    ScriptEngine.ExecuteTask(task);
                }
            });
            // The second run logs "second", so the newest compile is the one executed.
            Assert.Equal(new object[] { "first", "second" }, logged.ConvertAll(a => a.LogMessage));
        }

        [Fact]
        public void AckManagerKeepsTheStateOfAMessageUntilRemoved()
        {
            // AckManager is static and keyed by message id.
            AckManager.Set(77, "Complete");
            Assert.Equal("Complete", AckManager.State(77));
            Assert.True(AckManager.Remove(77));
            // An unknown id reads as "", and Remove returns false once the id is gone.
            Assert.Equal("", AckManager.State(77));
            Assert.False(AckManager.Remove(77));
        }

        [Fact]
        public void InitializeFromAppConfigReferencesTheConfiguredAssembliesInScripts()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ScriptRefs" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // The module assembly gets a new file name; it is later found by the name inside it.
            File.Copy(ScriptEngine.CachedFiles["EventModuleCSharp.DispatchMessage"], Path.Combine(folder, "EvLib.dll"));
            // Mono's RefreshSection reads nothing again: the settings change in the loaded configuration.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var settings = ((Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system)).AppSettings.Settings;
            // Every setting is saved so that the finally block can put back its value.
            var saved = settings.AllKeys.ToDictionary(a => a, a => settings[a].Value);
            // These statics are set by InitializeFromAppConfig and are restored afterwards.
            var (references, queue, mail) = (ScriptEngine.ReferencedAssemblies, ScriptEngine.QueueLibrary, ScriptEngine.EMailService);
            // A fresh list, so only the settings below fill it.
            ScriptEngine.ReferencedAssemblies = new Collections.Threaded.TList<string>();
            try
            {
                // Comma-separated with spaces, and one folder doesn't exist; neither may stop the
                // initialization.
                settings["AssemblyReferenceFolders"].Value = folder + ", " + Path.Combine(folder, "missing");
                // The trailing comma leaves an empty entry that must be skipped.
                settings["AssemblyReferences"].Value = ScriptEngine.CachedFiles["EndpointModuleCSharp.DispatchMessage"] + ",";
                settings["QueueTraceFolder"].Value = folder;

                ScriptEngine.InitializeFromAppConfig();

                Assert.IsType<MessageQ.ScriptingQueueLibrary>(ScriptEngine.QueueLibrary);
                Assert.IsType<ScriptingEmailLibrary>(ScriptEngine.EMailService);
                // The copied EvLib.dll is listed by its assembly name, not by its file name.
                Assert.Contains("EventModuleCSharp, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", ScriptEngine.ReferencedAssemblieInstances.Keys);
                // Uses Ev from the reference folder and Ep from the listed file, with no
                // references passed to Compile.
                var type = ScriptFixture.Type("Refs", "Endpoint", ScriptLanguageEnum.CSharp, "return Ev.Tag(Ep.Reply(Ctx));");
                Assert.Empty(ScriptEngine.Compile(type.AssemblyName, ScriptEngine.GetScript(type).Text, false));
                // Ep.Reply gives "u:c" and Ev.Tag wraps it into "[u:c]".
                Assert.Equal("[u:c]", ScriptEngine.ExecuteEndpoint(type, "c", "u", false));
            }
            finally
            {
                (ScriptEngine.ReferencedAssemblies, ScriptEngine.QueueLibrary, ScriptEngine.EMailService) = (references, queue, mail);
                // The configuration object is shared by every test, so each saved value is written
                // back.
                foreach (var setting in saved)
                    settings[setting.Key].Value = setting.Value;
                Directory.Delete(folder, true);
            }
        }
    }
}
