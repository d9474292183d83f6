/*
 * Builds the full generated source for a message type's script and records its header, user body
 * and footer, with a line count for each part. The six factories follow the same steps. Each fills
 * in default properties when the message type has no configuration, reads the script language from
 * that configuration, and runs the C# or VB template for the message kind. Header and footer are
 * derived from the template output, while the body is the stored script. Each factory writes the
 * default configuration back into the message type it receives.
 */
using RENRITIA.Library.Domain.Configuration;
using Newtonsoft.Json;

namespace RENRITIA.Library.Domain
{
    public class ScriptDefinition
    {
        /// <summary>
        /// All four strings start empty, so the line counts work on a fresh instance, where each
        /// reports 1.
        /// </summary>
        public ScriptDefinition()
        {
            this.Text = "";
            this.Header = "";
            this.Footer = "";
            this.Body = "";
        }

        public string Header { get; set; }
        public int HeaderLineCount
        {
            get
            {
                // Counts newline-separated pieces. "a\nb" gives 2, "a\nb\n" gives 3 because of the
                // empty piece after the last newline, and "" gives 1.
                return this.Header.Split(new char[] { '\n' }).Length;
            }
        }
        public string Footer { get; set; }
        public int FooterLineCount
        {
            get
            {
                return this.Footer.Split(new char[] { '\n' }).Length;
            }
        }
        public string Body { get; set; }
        public int BodyLineCount
        {
            get
            {
                return this.Body.Split(new char[] { '\n' }).Length;
            }
        }
        /// <summary>
        /// Text holds the whole template output. Header, Body and Footer are set separately, and
        /// nothing here checks that they add up to it.
        /// </summary>
        public string Text { get; set; }
        public int TotalLineCount
        {
            get
            {
                return this.Text.Split(new char[] { '\n' }).Length;
            }
        }
        /// <summary>
        /// Set from the message type's configuration by the factories below. On a new instance it
        /// stays CSharp, the enum's first value.
        /// </summary>
        public ScriptLanguageEnum Language { get; set; }

        /// <summary>
        /// Builds the definition for a task script, taking the language from the task properties.
        /// </summary>
        public static ScriptDefinition GetTaskScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();

            // A null or empty configuration is replaced on the message type itself with serialized
            // default task properties. The deserialize below then always has JSON to read, and the
            // caller's object keeps that default afterwards.
            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                messageType.Configuration = JsonConvert.SerializeObject(new TaskScriptProperties());
            }
            TaskScriptProperties taskScriptProperties = JsonConvert.DeserializeObject<TaskScriptProperties>(messageType.Configuration);

            scriptDefinition.Language = taskScriptProperties.Language;
            // Only CSharp selects the C# template, and any other language value falls to the VB
            // template.
            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                TaskScript taskScript = new TaskScript(messageType);

                // Header and Footer are computed from this full output, so the template must be
                // run before them.
                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                // Body is the stored script text unchanged, so BodyLineCount counts only the
                // user's own lines.
                scriptDefinition.Body = messageType.Script;
            }
            else
            {
                TaskScriptVB taskScript = new TaskScriptVB(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }

            return scriptDefinition;
        }

        /// <summary>
        /// Module specific script transformation.
        /// </summary>
        public static ScriptDefinition GetTaskModuleScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();

            // Uses the same task-properties defaulting and language choice as GetTaskScript, with
            // the module templates in place of the plain ones.
            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                messageType.Configuration = JsonConvert.SerializeObject(new TaskScriptProperties());
            }
            TaskScriptProperties taskScriptProperties = JsonConvert.DeserializeObject<TaskScriptProperties>(messageType.Configuration);

            scriptDefinition.Language = taskScriptProperties.Language;
            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                TaskModuleScriptCSharp taskScript = new TaskModuleScriptCSharp(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }
            else
            {
                TaskModuleScriptVB taskScript = new TaskModuleScriptVB(messageType);
                
                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }

            return scriptDefinition;
        }


        /// <summary>
        /// Builds the definition for an event script.
        /// </summary>
        public static ScriptDefinition GetEventScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();

            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                // Event scripts default to the dispatch message properties type rather than the
                // task properties, so the language is read from that JSON shape.
                messageType.Configuration = JsonConvert.SerializeObject(new DispatchMessageProperties());
            }
            DispatchMessageProperties eventScriptProperties = JsonConvert.DeserializeObject<DispatchMessageProperties>(messageType.Configuration);
            scriptDefinition.Language = eventScriptProperties.Language;

            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                EventScriptCSharp taskScript = new EventScriptCSharp(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;

            }
            else
            {
                // Any language other than CSharp uses the VB event template.
                EventScriptVB taskScript = new EventScriptVB(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;

            }

            return scriptDefinition;
        }

        /// <summary>
        /// Module specific script transformation.
        /// </summary>
        public static ScriptDefinition GetEventModuleScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();

            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                messageType.Configuration = JsonConvert.SerializeObject(new DispatchMessageProperties());
            }
            DispatchMessageProperties eventScriptProperties = JsonConvert.DeserializeObject<DispatchMessageProperties>(messageType.Configuration);
            scriptDefinition.Language = eventScriptProperties.Language;

            // Unlike the other factories, a language value that is neither CSharp nor VB matches
            // no branch. The definition then comes back with empty Text, Header, Footer and Body,
            // and every line count is 1.
            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                EventModuleScriptCSharp taskScript = new EventModuleScriptCSharp(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;

            }
            else if(scriptDefinition.Language == ScriptLanguageEnum.VB)
            {
                EventModuleScriptVB taskScript = new EventModuleScriptVB(messageType);

                scriptDefinition.Text = taskScript.TransformText();
                scriptDefinition.Header = taskScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = taskScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;

            }

            return scriptDefinition;
        }

       /// <summary>
       /// Builds the definition for an endpoint module script, following the same steps as the
       /// factories above.
       /// </summary>
       public static ScriptDefinition GetEndpointModuleScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();
            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                // Endpoint scripts default to the endpoint properties type.
                messageType.Configuration = JsonConvert.SerializeObject(new EndpointProperties());
            }
            EndpointProperties endpointProperties = JsonConvert.DeserializeObject<EndpointProperties>(messageType.Configuration);

            scriptDefinition.Language = endpointProperties.Language;
            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                EndpointModuleScriptCSharp endpointScript = new EndpointModuleScriptCSharp(messageType);

                scriptDefinition.Text = endpointScript.TransformText();
                scriptDefinition.Header = endpointScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = endpointScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }
            else
            {
                EndpointModuleScriptVB endpointScript = new EndpointModuleScriptVB(messageType);

                scriptDefinition.Text = endpointScript.TransformText();
                scriptDefinition.Header = endpointScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = endpointScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }
            return scriptDefinition;
        }

        /// <summary>
        /// Non-module counterpart of GetEndpointModuleScript, with the same steps and the plain
        /// endpoint templates.
        /// </summary>
        public static ScriptDefinition GetEndpointScript(DispatchMessageType messageType)
        {
            ScriptDefinition scriptDefinition = new ScriptDefinition();

            if (string.IsNullOrEmpty(messageType.Configuration))
            {
                messageType.Configuration = JsonConvert.SerializeObject(new EndpointProperties());
            }
            EndpointProperties endpointProperties = JsonConvert.DeserializeObject<EndpointProperties>(messageType.Configuration);

            scriptDefinition.Language = endpointProperties.Language;
            if (scriptDefinition.Language == ScriptLanguageEnum.CSharp)
            {
                EndpointScriptCSharp endpointScript = new EndpointScriptCSharp(messageType);

                scriptDefinition.Text = endpointScript.TransformText();
                scriptDefinition.Header = endpointScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = endpointScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }
            else
            {
                EndpointScriptVB endpointScript = new EndpointScriptVB(messageType);

                scriptDefinition.Text = endpointScript.TransformText();
                scriptDefinition.Header = endpointScript.Header(scriptDefinition.Text);
                scriptDefinition.Footer = endpointScript.Footer(scriptDefinition.Text);
                scriptDefinition.Body = messageType.Script;
            }
            return scriptDefinition;
        }

    }
}
