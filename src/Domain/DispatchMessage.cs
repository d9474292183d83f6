/*
 * Holds one dispatch message as stored and processed, with its status, errors, optional earliest
 * processing time and arguments kept as JSON text. GetArguments and SetArguments convert between
 * that text and a DispatchMessageArguments object.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    public class DispatchMessage
    {
        public DispatchMessage()
        { }

        public long Id { get; set; }

        public DateTime CreateTime { get; set; }

        public string Name { get; set; }

        public string Source { get; set; }

        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        public string Data { get; set; }

        public string UserDefinedKey { get; set; }

        public string Status { get; set; }

        public DateTime? ProcessedTime { get; set; }

        public string Errors { get; set; }

        public string Arguments { get; set; }

        public DispatchMessageArguments GetArguments()
        {
            try
            {
                // Empty text, the JSON literal null and text that fails to parse all produce a new
                // default DispatchMessageArguments, so callers never receive null.
                if (!string.IsNullOrEmpty(Arguments))
                {
                    var deserializedArguments = JsonConvert.DeserializeObject<DispatchMessageArguments>(Arguments);

                    if (deserializedArguments == null)
                    {
                        return new DispatchMessageArguments();
                    }
                    return deserializedArguments;
                }
            }
            catch
            {
            }

            return new DispatchMessageArguments();
        }

        /// <summary>
        /// Set dispatch message arguments; return a JSON Document of the arguments
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public string SetArguments(DispatchMessageArguments args)
        {
            // The serialized form replaces whatever Arguments held and is also returned to the
            // caller.
            Arguments = JsonConvert.SerializeObject(args);
            return Arguments;
        }

        public DateTime? DoNotProcessUntil { get; set; }

        /// <summary>
        /// Stays null when no time is set; a value whose Kind is Unspecified is treated as UTC by
        /// ToLocalTime.
        /// </summary>
        public DateTime? DoNotProcessUntilLocal => DoNotProcessUntil?.ToLocalTime();
    }
}
