/*
 * Routes script enqueue calls by queue name to client objects built from the config section.
 * Initialize must run first: it creates one client per distinct client class, initializes it with
 * the host, and maps every queue naming that class to the shared instance. Each Enqueue looks up
 * the client and sends, then writes a copy of the message to a file while Trace has tracing
 * switched on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BitFactory.Logging;
using RENRITIA.Library.Collections.Threaded;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.Scripting;

namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// The queue library handed to scripts: sends each message to the client of the named queue.
    /// </summary>
    public class ScriptingQueueLibrary : IScriptingQueryLibrary
    {
        const string LogCategory = "ScriptingQueueLibrary";

        /// <summary>
        /// Queue name to client; several names can share one client object.
        /// </summary>
        private readonly TDictionary<string, IQueueLibrary> _Clients = new TDictionary<string, IQueueLibrary>();
        private bool _TraceEnabled;
        private string _TraceFolder;

        public void Initialize(IScriptingManagerHost host)
        {
            // Cache keyed by the client class string: queues A and B that both name class X get
            // one X, created and initialized once and mapped under both A and B.
            var clients = new Dictionary<string, IQueueLibrary>();
            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement q in ScriptingQueueConnections.Config.Queues)
            {
                if (string.IsNullOrEmpty(q.ClientClass))
                    continue;
                IQueueLibrary client;
                if (!clients.TryGetValue(q.ClientClass, out client))
                {
                    // Type.GetType finds only assembly-qualified names or types in the core and
                    // calling assemblies, so the name is retried in this library's assembly and
                    // then through ScriptEngine.GetMissingType.
                    var type = Type.GetType(q.ClientClass) ?? typeof(ScriptingQueueLibrary).Assembly.GetType(q.ClientClass) ?? ScriptEngine.GetMissingType(q.ClientClass);
                    if (type == null)
                    {
                        ConfigLogger.Instance.LogError(LogCategory, string.Format("Queue {0}: client class {1} not found", q.Name, q.ClientClass));
                        // The queue stays unmapped, so a later Enqueue to it throws
                        // KeyNotFoundException from GetClient.
                        continue;
                    }
                    // A class that does not implement IQueueLibrary throws InvalidCastException
                    // here, which ends Initialize.
                    client = (IQueueLibrary)Activator.CreateInstance(type);
                    client.Initialize(host);
                    clients[q.ClientClass] = client;
                }
                _Clients[q.Name] = client;
            }
        }

        private IQueueLibrary GetClient(string queuename)
        {
            if (!_Clients.ContainsKey(queuename))
                throw new KeyNotFoundException("Cannot find queue named: " + queuename);
            return _Clients[queuename];
        }

        public void Enqueue(string queuename, string data, string messageLabel, string additionalParameters)
        {
            // Sends before tracing, so a failed send throws and leaves no trace file.
            GetClient(queuename).Enqueue(queuename, data, messageLabel, additionalParameters);
            WriteTrace(queuename, data, messageLabel);
        }

        public void Enqueue(string queuename, string data, string messageLabel)
        {
            GetClient(queuename).Enqueue(queuename, data, messageLabel);
            WriteTrace(queuename, data, messageLabel);
        }

        public void Enqueue<T>(string queuename, T data, string messageLabel, string additionalParameters)
        {
            GetClient(queuename).Enqueue(queuename, data, messageLabel, additionalParameters);
            WriteTrace(queuename, ReflectionHelper.ToJson(data, false), messageLabel);
        }

        public void Enqueue<T>(string queuename, T data, string messageLabel)
        {
            GetClient(queuename).Enqueue(queuename, data, messageLabel);
            WriteTrace(queuename, ReflectionHelper.ToJson(data, false), messageLabel);
        }

        public void Trace(bool enable, string targetFolder)
        {
            _TraceEnabled = enable;
            _TraceFolder = targetFolder;
        }

        /// <summary>
        /// Writes a copy of an enqueued message to the trace folder while tracing is enabled.
        /// </summary>
        private void WriteTrace(string queuename, string data, string messageLabel)
        {
            if (!_TraceEnabled)
                return;
            try
            {
                Directory.CreateDirectory(_TraceFolder);
                // Strips characters not allowed in file names, e.g. the label in/out becomes
                // inout; a null label gives an empty part.
                var label = string.Concat((messageLabel ?? "").Split(Path.GetInvalidFileNameChars()));
                // The UTC time to the millisecond plus a new GUID keeps names unique when several
                // messages are traced within the same millisecond.
                File.WriteAllText(Path.Combine(_TraceFolder, string.Format("{0:yyyy-MM-dd_HH_mm_ss_fff}_{1}_{2}_{3}.msg", DateTime.UtcNow, queuename, label, Guid.NewGuid())), data);
            }
            catch (Exception ex)
            {
                // Trace failures, including a folder that was never set, are logged and swallowed,
                // so an already sent message is not reported as failed.
                ConfigLogger.Instance.LogError(LogCategory, ex);
            }
        }
    }
}
