/*
 * Describes one configured server: its name, database connection, lists of DLL and folder entries,
 * script namespaces, named connection strings and queue connections. The constructor creates every
 * list and the connection, so a new definition can be used and serialized without null checks. Two
 * read-only properties flatten the DLL and folder lists into comma-separated text and are left out
 * of JSON output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace RENRITIA.Library.Domain.Configuration
{
    public class ServerDefinition
    {
        public ServerDefinition()
        {
            this.Connection = new ServerConnection();
            this.DynamicDLL = new List<string>();
            this.DynamicFolders = new List<string>();
            this.Name = "new";
            this.ScriptNamespaces = "";
            this.ConnectionStrings = new List<DataSourceConnection>();
            this.QueueConnections = new List<QueueConnection>();
        }

        public override string ToString()
        {
            // A freshly constructed definition reads as "new 0-DLLs 0-Folders".
            return String.Format("{0} {1}-DLLs {2}-Folders", this.Name, this.DynamicDLL.Count, this.DynamicFolders.Count);
        }

        public String Name { get; set; }
        public ServerConnection Connection { get; set; }
        public List<String> DynamicDLL { get; set; }
        public List<String> DynamicFolders { get; set; }
        public String QueueLibrary { get; set; }
        public String ScriptNamespaces { get; set; }
        public List<DataSourceConnection> ConnectionStrings { get; set; }


        [JsonIgnore]
        public string DynamicFoldersString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (String s in this.DynamicFolders)
                {
                    // A separator is added only once the builder holds text, so ["a","b"] gives
                    // "a,b". ["","b"] gives "b", because an empty first entry adds nothing.
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(s);
                }
                return sb.ToString();
            }
        }
        [JsonIgnore]
        public string DynamicDLLString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (String s in this.DynamicDLL)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(s);
                }
                return sb.ToString();
            }
        }
        public List<QueueConnection> QueueConnections { get; set; }
    }
}
