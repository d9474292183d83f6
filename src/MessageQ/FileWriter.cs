/*
 * Implements a queue by writing each message as a file. Initialize must run first: it scans the
 * configured queue connections and records a target folder for each queue whose client class names
 * FileWriter. Enqueue then looks up that folder and writes the data to a new file under a
 * subfolder named after the queue. When a host was given, it also logs a send transaction. The
 * generic overloads convert the data with ReflectionHelper.ToJson and pass the resulting text to
 * the string overloads.
 */
using System;
using System.IO;
using System.Linq;
using BitFactory.Logging;
using RENRITIA.Library.Collections.Threaded;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;

namespace RENRITIA.Library.MessageQ
{
    public class FileWriter : IQueueLibrary
	{
         IScriptingManagerHost _Host;
		/// <summary>
		/// Static, so queue-to-folder mappings are shared by every FileWriter instance and persist
		/// across Initialize calls.
		/// </summary>
		static TDictionary<string, string> _QueueNames = new TDictionary<string, string>();

	    public void Enqueue(string queuename, string data, string messageId)
	    {
	        Enqueue(queuename, data, messageId, "");
	    }
        public void Enqueue(string queuename, string data, string messageId, string userDefinedValue)
        {
            if (!_QueueNames.ContainsKey(queuename))
            {
                // Thrown for any queue that Initialize did not map, including queues that have no
                // targetFolder parameter.
                throw new ApplicationException("No queue named $" + queuename + " defined as a FileWriter");
            }

            // Strips '?', '=' and '&' from the id used in the file name, so "a?b=1&c" becomes
            // "ab1c"; messageId must not be null.
            var msgId = messageId.Replace("?", "").Replace("=", "").Replace("&", "");
            var newFileName = Guid.NewGuid().ToString();
            var folder = _QueueNames[queuename];
            var dt = DateTime.UtcNow.ToString("yyyy-MM-dd_HH_mm_ss_fff");
            // A timestamp that sorts by write time, followed by the id and a new GUID, keeps names
            // unique even when the id and the millisecond repeat.
            var filename = dt + "_" + msgId +"_" + newFileName + ".msg";

            var path = Path.Combine(folder, queuename);
            // Creates folder/queuename if it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, filename), data);
                        
            // Log outbound message
            if (_Host != null)
            {
                // The logged name is the raw messageId, not the stripped one used in the file
                // name.
                _Host.CreateTransactionEntry(new TransactionEntry()
                {
                    Direction = TransactionDirectionEnum.Send,
                    Name = messageId,
                    Source = "DispatchManager"
                });
            }


        }

        public void Trace(bool enable, string targetFolder)
        {
        }

        public void Initialize(IScriptingManagerHost host)
        {
            _Host = host;
            foreach (var queueElement in ScriptingQueueConnections.Config.Queues.OfType<ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement>())
            {
                // StartsWith also matches client class strings that carry extra text after the
                // type's full name.
                if (queueElement.ClientClass.StartsWith(typeof(FileWriter).FullName ?? ""))
                {
                    foreach (var parameter in
                        queueElement.Parameters.OfType<ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement>())
                    {
                        if (parameter.Name == "targetFolder")
                        {
                            // When a queue has several targetFolder parameters, the last one wins.
                            _QueueNames[queueElement.Name] = parameter.Value;
                        }
                    }
                }
            }
        }

        public void Enqueue<T>(string queuename, T data, string messageLabel)
        {
            // Serializes the object with ReflectionHelper.ToJson, then uses the label as the
            // message id in the file name.
            Enqueue(queuename, ReflectionHelper.ToJson(data, false), messageLabel);
        }
        public void Enqueue<T>(string queuename, T data, string messageLabel, string userDefinedValue)
        {
            Enqueue(queuename, ReflectionHelper.ToJson(data, false), messageLabel, userDefinedValue);
        }
    }
}
