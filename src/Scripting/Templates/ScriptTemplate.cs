/*
 * Builds compilable C# or VB source for a stored script by wrapping its body between a generated
 * header and footer. The base class fixes the imports, from a default list plus any extra
 * namespaces in the script's JSON configuration. The C# and VB subclasses produce the header and
 * footer, and the concrete classes only choose the interface and the signature of Execute. A
 * template without an interface yields a module: the imports followed by the body, with no class
 * around it. Header and Footer cut those same parts back out of a full text by their lengths.
 */
using System.Linq;
using RENRITIA.Library.Domain;
using Newtonsoft.Json;

namespace RENRITIA.Library
{
    /// <summary>
    /// Builds the source of a script: the script's body between a header and a footer.
    /// </summary>
    public abstract class ScriptTemplate
    {
        protected static readonly string[] Namespaces = { "System", "System.Collections.Generic", "System.Linq", "System.Text", "System.IO", "RENRITIA.Library", "RENRITIA.Library.Domain", "RENRITIA.Library.Domain.Interfaces" };

        /// <summary>
        /// Extra namespaces go after the defaults, with blanks dropped, the rest trimmed and
        /// duplicates removed; e.g. AdditionalUsings " System.Xml " and "System" add only
        /// System.Xml.
        /// </summary>
        protected ScriptTemplate(DispatchMessageType messageType)
        {
            MessageType = messageType;
            // No configuration means no extra namespaces, and nothing is parsed.
            var properties = string.IsNullOrEmpty(messageType.Configuration) ? null : JsonConvert.DeserializeObject<EventProperties>(messageType.Configuration);
            Usings = Namespaces.Concat(properties?.AdditionalUsings ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct().ToArray();
        }

        protected DispatchMessageType MessageType { get; private set; }

        protected string[] Usings { get; private set; }

        protected abstract string Before { get; }

        protected abstract string After { get; }

        public string TransformText()
        {
            return Before + MessageType.Script + After;
        }

        /// <summary>
        /// Takes the first Before.Length characters, so it matches only text built with this
        /// template's current header; a text shorter than the header throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string Header(string text)
        {
            return text.Substring(0, Before.Length);
        }

        public string Footer(string text)
        {
            // The last After.Length characters, the footer counterpart of Header.
            return text.Substring(text.Length - After.Length);
        }
    }

    /// <summary>
    /// A C# script: a public class named after the script implementing the script's interface, or for a module the usings only.
    /// </summary>
    public abstract class CSharpScriptTemplate : ScriptTemplate
    {
        private readonly string _InterfaceName;
        private readonly string _Execute;

        protected CSharpScriptTemplate(DispatchMessageType messageType, string interfaceName = null, string execute = null) : base(messageType)
        {
            _InterfaceName = interfaceName;
            _Execute = execute;
        }

        protected override string Before
        {
            get
            {
                // One using line per namespace and a blank line after them, so a module is just
                // these lines, the body and a final newline.
                var usings = string.Concat(Usings.Select(a => "using " + a + ";\n")) + "\n";
                if (_InterfaceName == null)
                    return usings;
                // The class takes the script's name, so that name must be a valid identifier. Only
                // IDispatchTaskScript gets the Settings property, and LogMessage raises LogEvent
                // with the script's name only when something has subscribed. The header ends
                // inside Execute after its opening brace, so the body becomes the method's
                // statements.
                return usings + "public class " + MessageType.Name + " : " + _InterfaceName + "\n{\n" +
                    "    public event LogMessageHandler LogEvent;\n\n" +
                    (_InterfaceName == "IDispatchTaskScript" ? "    public TaskScriptProperties Settings { get; set; }\n\n" : "") +
                    "    public void LogMessage(string logLevel, object message)\n    {\n" +
                    "        if (LogEvent != null)\n            LogEvent(this, new ScriptLogMessageArgs(\"" + MessageType.Name + "\", logLevel, message));\n    }\n\n" +
                    "    " + _Execute + "\n    {\n";
            }
        }

        protected override string After
        {
            // Closes the method and the class the header opened; a module just ends with a
            // newline.
            get { return _InterfaceName == null ? "\n" : "\n    }\n}\n"; }
        }
    }

    /// <summary>
    /// A VB script: a public class named after the script implementing the script's interface, or for a module the imports only.
    /// </summary>
    public abstract class VBScriptTemplate : ScriptTemplate
    {
        private readonly string _InterfaceName;
        private readonly string _Execute;

        protected VBScriptTemplate(DispatchMessageType messageType, string interfaceName = null, string execute = null) : base(messageType)
        {
            _InterfaceName = interfaceName;
            _Execute = execute;
        }

        protected override string Before
        {
            get
            {
                var imports = string.Concat(Usings.Select(a => "Imports " + a + "\n")) + "\n";
                if (_InterfaceName == null)
                    return imports;
                // In VB each member states which interface member it implements, and Execute's
                // signature ends the header, so the body becomes the procedure's statements.
                return imports + "Public Class " + MessageType.Name + "\n    Implements " + _InterfaceName + "\n\n" +
                    "    Public Event LogEvent As LogMessageHandler Implements " + _InterfaceName + ".LogEvent\n\n" +
                    (_InterfaceName == "IDispatchTaskScript" ? "    Public Property Settings As TaskScriptProperties Implements IDispatchTaskScript.Settings\n\n" : "") +
                    "    Public Sub LogMessage(logLevel As String, message As Object) Implements " + _InterfaceName + ".LogMessage\n" +
                    "        RaiseEvent LogEvent(Me, New ScriptLogMessageArgs(\"" + MessageType.Name + "\", logLevel, message))\n    End Sub\n\n" +
                    "    " + _Execute + " Implements " + _InterfaceName + ".Execute\n";
            }
        }

        protected override string After
        {
            // The second word of the signature picks the closing keyword: Public Sub Execute(...)
            // ends with End Sub, and Public Function Execute(...) As Object ends with End
            // Function, followed by End Class.
            get { return _InterfaceName == null ? "\n" : "\n    End " + _Execute.Split(' ')[1] + "\nEnd Class\n"; }
        }
    }

    public class EventScriptCSharp : CSharpScriptTemplate
    {
        public EventScriptCSharp(DispatchMessageType messageType) : base(messageType, "IDispatchManagerScript", "public void Execute(ScriptContext Ctx)") { }
    }

    public class TaskScript : CSharpScriptTemplate
    {
        public TaskScript(DispatchMessageType messageType) : base(messageType, "IDispatchTaskScript", "public void Execute(TaskContext ctx)") { }
    }

    public class EndpointScriptCSharp : CSharpScriptTemplate
    {
        /// <summary>
        /// Only endpoint scripts return a value from Execute.
        /// </summary>
        public EndpointScriptCSharp(DispatchMessageType messageType) : base(messageType, "IEndpointScript", "public object Execute(EndpointContext Ctx)") { }
    }

    /// <summary>
    /// Modules pass no interface or signature, so they get the imports only.
    /// </summary>
    public class EventModuleScriptCSharp : CSharpScriptTemplate
    {
        public EventModuleScriptCSharp(DispatchMessageType messageType) : base(messageType) { }
    }

    public class TaskModuleScriptCSharp : CSharpScriptTemplate
    {
        public TaskModuleScriptCSharp(DispatchMessageType messageType) : base(messageType) { }
    }

    public class EndpointModuleScriptCSharp : CSharpScriptTemplate
    {
        public EndpointModuleScriptCSharp(DispatchMessageType messageType) : base(messageType) { }
    }

    public class EventScriptVB : VBScriptTemplate
    {
        public EventScriptVB(DispatchMessageType messageType) : base(messageType, "IDispatchManagerScript", "Public Sub Execute(Ctx As ScriptContext)") { }
    }

    public class TaskScriptVB : VBScriptTemplate
    {
        public TaskScriptVB(DispatchMessageType messageType) : base(messageType, "IDispatchTaskScript", "Public Sub Execute(ctx As TaskContext)") { }
    }

    public class EndpointScriptVB : VBScriptTemplate
    {
        public EndpointScriptVB(DispatchMessageType messageType) : base(messageType, "IEndpointScript", "Public Function Execute(Ctx As EndpointContext) As Object") { }
    }

    public class EventModuleScriptVB : VBScriptTemplate
    {
        public EventModuleScriptVB(DispatchMessageType messageType) : base(messageType) { }
    }

    public class TaskModuleScriptVB : VBScriptTemplate
    {
        public TaskModuleScriptVB(DispatchMessageType messageType) : base(messageType) { }
    }

    public class EndpointModuleScriptVB : VBScriptTemplate
    {
        public EndpointModuleScriptVB(DispatchMessageType messageType) : base(messageType) { }
    }
}
