/*
 * Reads the ScriptingQueueConnections section of the application config into typed elements: a
 * list of queues, each keyed by its name, with optional client and server class names and a list
 * of name and value parameters. The static Config property is the entry point that the queue
 * library and the management service enumerate, and it never returns null. ScriptingQueueLibrary
 * uses only the name and the client class, while the management service reports every field.
 */
using System.Configuration;

namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// The ScriptingQueueConnections section of the program's config file.
    /// </summary>
    public static class ScriptingQueueConnections
    {
        public static ScriptingQueueConnectionsSection Config
        {
            get
            {
                // When the section is absent, GetSection gives null and a new empty section stands
                // in, so a foreach over Queues simply runs zero times.
                return (ScriptingQueueConnectionsSection)ConfigurationManager.GetSection("ScriptingQueueConnections") ?? new ScriptingQueueConnectionsSection();
            }
        }
    }

    /// <summary>
    /// &lt;ScriptingQueueConnections&gt;&lt;Queues&gt;&lt;Queue name="" clientClass="" serverClass=""&gt;&lt;Parameters&gt;&lt;Parameter name="" value=""/&gt;
    /// </summary>
    public class ScriptingQueueConnectionsSection : ConfigurationSection
    {
        [ConfigurationProperty("Queues")]
        public QueuesElementCollection Queues
        {
            get { return (QueuesElementCollection)this["Queues"]; }
        }

        [ConfigurationCollection(typeof(QueueElement), AddItemName = "Queue")]
        public class QueuesElementCollection : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement()
            {
                return new QueueElement();
            }

            /// <summary>
            /// The collection key is the queue name, so entries are looked up and told apart by
            /// name.
            /// </summary>
            protected override object GetElementKey(ConfigurationElement element)
            {
                return ((QueueElement)element).Name;
            }

            public class QueueElement : ConfigurationElement
            {
                /// <summary>
                /// Required: a Queue element without a name fails when the section is loaded.
                /// </summary>
                [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
                public string Name
                {
                    get { return (string)this["name"]; }
                }

                /// <summary>
                /// Empty string, never null, when the attribute is omitted; ScriptingQueueLibrary
                /// skips such queues.
                /// </summary>
                [ConfigurationProperty("clientClass", DefaultValue = "")]
                public string ClientClass
                {
                    get { return (string)this["clientClass"]; }
                }

                [ConfigurationProperty("serverClass", DefaultValue = "")]
                public string ServerClass
                {
                    get { return (string)this["serverClass"]; }
                }

                [ConfigurationProperty("Parameters")]
                public ParametersElementCollection Parameters
                {
                    get { return (ParametersElementCollection)this["Parameters"]; }
                }

                /// <summary>
                /// Nested collection whose child elements are written as Parameter and keyed by
                /// their name attribute.
                /// </summary>
                [ConfigurationCollection(typeof(ParameterElement), AddItemName = "Parameter")]
                public class ParametersElementCollection : ConfigurationElementCollection
                {
                    protected override ConfigurationElement CreateNewElement()
                    {
                        return new ParameterElement();
                    }

                    protected override object GetElementKey(ConfigurationElement element)
                    {
                        return ((ParameterElement)element).Name;
                    }

                    public class ParameterElement : ConfigurationElement
                    {
                        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
                        public string Name
                        {
                            get { return (string)this["name"]; }
                        }

                        /// <summary>
                        /// Empty string when the value attribute is omitted.
                        /// </summary>
                        [ConfigurationProperty("value", DefaultValue = "")]
                        public string Value
                        {
                            get { return (string)this["value"]; }
                        }
                    }
                }
            }
        }
    }
}
