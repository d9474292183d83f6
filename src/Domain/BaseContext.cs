/*
 * Gives scripts one object for creating dispatch messages, invoking other scripts locally or over
 * HTTP, reading and changing named states, and keeping string queues inside that state storage.
 * State reads and writes, message saves and acknowledgements are passed through to
 * DispatchMessageStateAdapter and DispatchMessageAdapter. Each queue is a JSON array of strings
 * kept as a state value, which GetQueue reads and SetQueue writes. Every queue operation first
 * takes that queue's lock from a static table shared by all instances, then reads, changes and
 * writes the list back, so one call's read-modify-write does not interleave with another's on the
 * same name.
 */
using RENRITIA.Library.Collections.Threaded;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.Scripting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Exposed to Dictionary as 'dispatch'
    /// </summary>
    [Serializable]
    public class BaseContext
    {
        public BaseContext()
        {
            State = new StateHelper();
        }

        public StateHelper State { get; set; }

        /// <summary>
        /// Holds one lock per queue name; entries are created on first request and kept for the
        /// rest of the process, because nothing here removes them.
        /// </summary>
        internal static TDictionary<string, ReaderWriterLockSlim> _QueueLocks = new TDictionary<string, ReaderWriterLockSlim>();

        /// <summary>
        /// obtain a threadsafe lock for the specified queue
        /// </summary>
        /// <param name="qname"></param>
        /// <returns></returns>
        internal static ReaderWriterLockSlim GetQueueLock(string qname)
        {
            // Locking the table makes the lookup and the insert one step, so two threads asking
            // for a new name at once both receive the same lock instead of each creating its own.
            lock (_QueueLocks)
            {
                if (_QueueLocks.ContainsKey(qname))
                {
                    return _QueueLocks[qname];
                }
                else
                {
                    _QueueLocks[qname] = new ReaderWriterLockSlim();
                    return _QueueLocks[qname];
                }
            }
        }

        public void CreateDispatchMessage(string name, string data, object arguments = null)
        {
            // A null arguments object is stored as an empty string, not as the JSON text "null".
            string jarguments = "";
            if (arguments != null)
            {
                jarguments = JsonConvert.SerializeObject(arguments);
            }

            // This overload trims the name, sets Source to "DispatchInternal" and sets no
            // DoNotProcessUntil time.
            DispatchMessageAdapter.Save(new DispatchMessage()
            {
                Data = data,
                Name = name.Trim(),
                Arguments = jarguments,
                Source = "DispatchInternal",
                Status = "NotProcessed",
            }, null);
        }

        public Mapper DataMapper { get; set; }

        /// <summary>
        /// Invoke another script within AiL using an IMC
        /// </summary>
        /// <param name="callingContext"></param>
        /// <param name="name"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public object InvokeScript(BaseContext callingContext, string name, string content)
        {
            // The key follows the same "{Name}.DispatchMessage" pattern as
            // DispatchMessageType.AssemblyName, so "Orders" is looked up as
            // "Orders.DispatchMessage".
            var key = name + ".DispatchMessage";
            if (!ScriptEngine.Compiled.ContainsKey(key))
            {
                // In design mode a script that has not been compiled gives an empty string instead
                // of an exception.
                if (callingContext.IsDesignMode)
                {
                    return string.Empty;
                }
                throw new ApplicationException("Script [" + name + "] is undefined or not available");
            }

            var assembly = ScriptEngine.Compiled[key];
            // Only the first exported type is examined, and only the name of its first interface
            // picks the branch below.
            var type = assembly.ExportedTypes.First();
            var intType = GetInterfaceType(type);

            if (intType == "IEndpointScript")
            {
                string user = Environment.UserName;
                // Only an endpoint script returns its own result, run under the current operating
                // system user name.
                return ScriptEngine.ExecuteEndpoint(new DispatchMessageType() { Name = name }, content, user, false);
            }
            else if (intType == "IDispatchManagerScript")
            {
                // A manager script gets a message built here with Id -1 and the given content as
                // Data. Its result is discarded and an empty ExpandoObject is returned.
                ScriptEngine.Execute(new DispatchMessageType() { Name = name }, new DispatchMessage()
                {
                    CreateTime = DateTime.UtcNow,
                    Data = content,
                    Arguments = "invokescript=true",
                    Id = -1L,
                    Name = name,
                    Source = "InternalInvokation",
                    Status = "NotProcessed"
                }, false);

                return new ExpandoObject();
            }
            else if (intType == "IDispatchTaskScript")
            {
                // A task script receives no content at all; the content argument is ignored on
                // this path.
                ScriptEngine.ExecuteTask(new DispatchMessageType() { Name = name }, null, false);
                return new ExpandoObject();
            }
            else
            {
                // This is also reached when the type implements no interface, because
                // GetInterfaceType then returns null.
                throw new ApplicationException("Internal Error [" + name + "] is not defined or does not Implement an AiL script interface");
            }
        }


        /// <summary>
        /// Name of the first interface implemented by the type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetInterfaceType(Type type)
        {
            var intf = type.GetInterfaces();
            var firstType = intf.FirstOrDefault();
            return firstType?.Name;
        }

        /// <summary>
        /// Invokes AiL scripts on remote Servers
        /// </summary>
        /// <param name="url">http://localhost:[port]/</param>
        /// <param name="name"></param>
        /// <param name="content"></param>
        public void InvokeScript(string url, string name, string content)
        {
            if (!url.EndsWith("/"))
            {
                throw new Exception("Url must end with a '/'");
            }

            // The content is sent as UTF-8. A failed result is thrown with the server's message.
            var res = JsonConvert.DeserializeObject<InvokeScriptResult>(
                SimpleRestClient.Post($"{url}RunScript/{name}?", System.Text.Encoding.UTF8.GetBytes(content)));

            if (!res.Success)
            {
                throw new Exception(res.Message);
            }
        }

        /// <summary>
        /// Invoke End point Locally
        /// </summary>
        /// <param name="name"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public object InvokeEndpoint(string url, string name, object args)
        {
            if (!url.EndsWith("/"))
            {
                throw new Exception("Url must end with a '/'");
            }

            // The arguments travel as escaped JSON in the ctx query value, for example {"a":1}
            // becomes ctx=%7B%22a%22%3A1%7D.
            string ctx = JsonConvert.SerializeObject(args);
            string qurl = string.Format("{0}EndPoint/{1}?ctx={2}", url, name, Uri.EscapeDataString(ctx));

            try
            {
                var result = SimpleRestClient.Get(qurl, "", "");
                return JsonConvert.DeserializeObject(result);
            }
            catch (Exception ex)
            {
                // Errors are returned, not thrown, so a caller gets either the parsed JSON or a
                // ResultSet whose first value is false and must check which one it received.
                return new ResultSet<bool, string>(false, ex.Message);
            }
        }

        /// <summary>
        /// Unlike the first overload, the caller chooses Source and the earliest processing time,
        /// and the name is stored as given.
        /// </summary>
        public void CreateDispatchMessage(string name, string data, string source, DateTime tmDoNotProcessUntilInUtc, object arguments = null)
        {
            string jarguments = "";
            if (arguments != null)
            {
                jarguments = JsonConvert.SerializeObject(arguments);
            }

            var msg = new DispatchMessage()
            {
                Data = data,
                Name = name,
                Source = source,
                Arguments = jarguments
            };
            msg.DoNotProcessUntil = tmDoNotProcessUntilInUtc;
            msg.Status = "NotProcessed";
            DispatchMessageAdapter.Save(msg, null);
        }

        /// <summary>
        /// Get a queue, creating it when it does not exist
        /// </summary>
        /// <returns></returns>
        private List<string> GetQueue(string qname)
        {
            var queueList = new List<string>();

            // StateGet returns an array; only its first element is read as the queue's JSON.
            var currentValue = StateGet(qname);

            // When nothing is stored yet, an empty "[]" is written straight away, so even Peek and
            // AllValues can write state; this is why they also take the write lock.
            if (currentValue.Length == 0)
            {
                StateSet(qname, JsonConvert.SerializeObject(queueList));
                return queueList;
            }

            // An empty first value, or one that is not a valid JSON string list, yields an empty
            // list, and the next SetQueue on that name replaces the stored value.
            if (!string.IsNullOrEmpty(currentValue[0]))
            {
                try
                {
                    queueList = JsonConvert.DeserializeObject<List<string>>(currentValue[0]);
                }
                catch
                {
                }
            }

            return queueList;
        }

        /// <summary>
        /// Store a queue
        /// </summary>
        /// <returns></returns>
        private void SetQueue(string qname, List<string> queueList)
        {
            StateSet(qname, JsonConvert.SerializeObject(queueList));
        }

        /// <summary>
        /// Clear all items in a queue
        /// </summary>
        /// <param name="qname"></param>
        public void StateQueueClearAll(string qname)
        {
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                var queueList = new List<string>();
                SetQueue(qname, queueList);
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Peek at the front of a queue
        /// </summary>
        /// <param name="qname"></param>
        /// <returns></returns>
        public string StateQueuePeek(string qname)
        {
            // Peek leaves the queue unchanged and gives "" when it is empty, so a stored "" cannot
            // be told apart from an empty queue.
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                var queueList = GetQueue(qname);
                if (queueList.Count == 0)
                {
                    return "";
                }

                return queueList[0];
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Get all the items in the specified queue, return an array with all the queued items
        /// </summary>
        /// <param name="qname"></param>
        public string[] StateQueueAllValues(string qname)
        {
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                // The array is a copy made under the lock; changing it does not change the stored
                // queue.
                return GetQueue(qname).ToArray();
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Add an item onto the end of the queue
        /// </summary>
        /// <param name="qname"></param>
        /// <param name="value"></param>
        /// <param name="allowDuplicates"></param>
        public void StateQueueAdd(string qname, string value, bool allowDuplicates = false)
        {
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                var queueList = GetQueue(qname);

                // With duplicates disallowed, adding a value already present stores nothing; for
                // example ["a"] plus "a" stays ["a"], but with allowDuplicates true it becomes
                // ["a","a"].
                if (!queueList.Contains(value))
                {
                    queueList.Add(value);
                    SetQueue(qname, queueList);
                }
                else if (allowDuplicates)
                {
                    queueList.Add(value);
                    SetQueue(qname, queueList);
                }
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Remove an item off the front of the queue
        /// </summary>
        /// <param name="qname"></param>
        /// <returns></returns>
        public string StateQueueDequeue(string qname)
        {
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                var queueList = GetQueue(qname);
                if (queueList.Count == 0)
                {
                    return "";
                }

                // The first element is the oldest, because StateQueueAdd appends at the end.
                string result = queueList[0];
                queueList.RemoveAt(0);
                SetQueue(qname, queueList);

                return result;
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes only the first matching entry, so ["a","b","a"] minus "a" becomes ["b","a"].
        /// Gives the value back when found and "" when not.
        /// </summary>
        public string StateQueueDelete(string qname, string value)
        {
            var qlock = GetQueueLock(qname);

            qlock.EnterWriteLock();

            try
            {
                var queueList = GetQueue(qname);
                if (queueList.Contains(value))
                {
                    queueList.Remove(value);
                    SetQueue(qname, queueList);
                    return value;
                }
                return "";
            }
            finally
            {
                qlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The state methods below do no checking of their own and pass their arguments straight to
        /// DispatchMessageStateAdapter.
        /// </summary>
        public bool StateExists(string item, string state)
        {
            return DispatchMessageStateAdapter.StateExists(item, state);
        }

        /// <summary>
        /// Add a state to the item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        public bool StateAdd(string item, string state)
        {
            return DispatchMessageStateAdapter.AddState(item, state);
        }

        /// <summary>
        /// Remove a state item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        public void StateDelete(string item, string state)
        {
            DispatchMessageStateAdapter.Delete(item, state);
        }

        /// <summary>
        /// Remove all states from the specified item
        /// </summary>
        /// <param name="item"></param>
        public void StateDelete(string item)
        {
           DispatchMessageStateAdapter.Delete(item);
        }

        public string[] StateGet(string item)
        {
            return DispatchMessageStateAdapter.Get(item);
        }

        public List<StateEntry> StateFind(string searchKey, string searchValue)
        {
            return DispatchMessageStateAdapter.Find(searchKey, searchValue);
        }

        public void StateSet(string item, string value)
        {
            DispatchMessageStateAdapter.Set(item, value);
        }

        public DispatchMessage GetMessage(long id)
        {
            return DispatchMessageAdapter.Get(id);
         }

        public DispatchMessage AcknowledgeMessage(string telegramNo)
        {
            // A null or empty telegram number is refused before the adapter is called.
            if (string.IsNullOrEmpty(telegramNo))
            {
                throw new ApplicationException("Cannot acknowledge message with blank or missing telegram number");
            }
            return DispatchMessageAdapter.AcknowledgeMessage(telegramNo);
        }

        public DispatchMessage AcknowledgeMessageWithFailure(string telegramNo, string errorMessage)
        {
            if (string.IsNullOrEmpty(telegramNo))
            {
                throw new ApplicationException("Cannot acknowledge message with blank or missing telegram number");
            }
            // A missing reason is replaced with a default text, so the adapter always gets a
            // non-empty message.
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "Acknowledge Message with failure with no reason supplied";
            }
            return DispatchMessageAdapter.AcknowledgeMessageWithFailure(telegramNo, errorMessage);
        }

        public IScriptingQueryLibrary Queue { get; set; }

        public IEmailService EMailService { get; set; }

        /// <summary>
        /// Read by InvokeScript on the calling context to turn an unknown script into an empty
        /// result instead of an exception.
        /// </summary>
        public bool IsDesignMode { get; set; }
    }
}
