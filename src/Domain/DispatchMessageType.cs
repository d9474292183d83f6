using Newtonsoft.Json;
using System;
using System.Dynamic;

namespace RENRITIA.Library.Domain
{
    public class DispatchMessageType
    {
        private dynamic _Configuration;

        public DispatchMessageType()
        {
            this.Script = "";
            this.Description = "";
            this.IsPaused = false;
        }

        public long Id { set; get; }

        public string Name { get; set; }

        public long Version { get; set; }

        public string Description { get; set; }

        public int Active { get; set; }

        public int IsSyncMessage { get; set; }

        public string Script { get; set; }

        public int IsActive { get; set; }

        public long DispatchMessageScriptId { get; set; }

        /// <summary>
        /// The type of script: DispatchManager, DispatchExtension, DispatchEndpoint, CShapr DX?
        /// </summary>
        public string MessageType { get; set; }

        /// <summary>
        /// if the event is paused, it is not removed from the event manager, but messages are not sent to it.
        /// used for quisce.
        /// </summary>
        public bool IsPaused { get; set; }

        public long? PackageId { get; set; }

        public string Configuration { get; set; }

        /// <summary>
        /// Parsed once and cached. Later changes to Configuration are not seen by this cache.
        /// </summary>
        public dynamic GetConfiguration()
        {
            if(_Configuration == null)
            {
                try
                {
                    this._Configuration = JsonConvert.DeserializeObject(this.Configuration);
                }
                catch (Exception)
                {
                    // Bad JSON gives an empty ExpandoObject. A null Configuration makes
                    // DeserializeObject throw, so it lands here too.
                    this._Configuration = new ExpandoObject();
                }
            }
            return this._Configuration;
        }

        public string CompileErrors { get; set; }

        public string AssemblyName {
            get
            {
                // Must match the key form used to look up ScriptEngine.Compiled.
                return string.Format("{0}.DispatchMessage", this.Name);
            }
        }

        /// <summary>
        /// Clone a dispatch message type not including compiled assemblies, queue, etc..
        /// </summary>
        /// <returns></returns>
        public DispatchMessageType Clone()
        {
            // Shallow copy: the cached configuration and Statistic are shared with the original.
            return (DispatchMessageType)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return this.Name;
        }

        public ScriptStatistic Statistic { get; set; }
    }
}
