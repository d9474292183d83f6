// Stand-in for System.Messaging's MessageQueue, MessageQueueTransaction, MessageEnumerator,
// MessagePropertyFilter, QueueAccessMode and ReceiveCompleted (Microsoft Message Queuing). Each queue
// is a folder of message files under the folder the appSetting MessageQueueFolder names (relative to
// the program's folder; default: MessageQueues in the temp folder), so separate processes share
// queues. A queue's journal is its subfolder "journal": while that exists, received messages move
// there. Expired messages of senders that asked for it move to system$\deadletter.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace System.Messaging
{
    /// <summary>
    /// Queues, their transactions and enumerators work on message files in local folders rather
    /// than through Message Queuing; QueueAccessMode here has only SendAndReceive, where
    /// System.Messaging's also has Send, Peek, Receive and the admin modes, and the mode given to
    /// MessageQueue is ignored.
    /// </summary>
    public enum QueueAccessMode
    {
        SendAndReceive
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(IAsyncResult result)
        {
            AsyncResult = result;
        }

        public IAsyncResult AsyncResult { get; set; }
    }

    /// <summary>
    /// Which properties come with a message that is read. SentTime and ArrivedTime do not by default.
    /// </summary>
    public class MessagePropertyFilter
    {
        public MessagePropertyFilter()
        {
            SetDefaults();
        }

        public bool Body { get; set; }

        public bool ArrivedTime { get; set; }

        public bool SentTime { get; set; }

        public void SetDefaults()
        {
            Body = true;
            ArrivedTime = false;
            SentTime = false;
        }
    }

    public class MessageQueue
    {
        const int PollMilliseconds = 20;
        const string FormatNamePrefix = "FormatName:";
        const string JournalSuffix = ";JOURNAL";
        static string _root;

        readonly string _folder;
        readonly string _journal;
        CancellationTokenSource _closing = new CancellationTokenSource();

        /// <summary>
        /// Takes ".\private$\name", "localhost\private$\name" or "FormatName:DIRECT=OS:machine\private$\name"
        /// (public queues without "private$\"), each with ";JOURNAL" for the journal queue.
        /// </summary>
        public MessageQueue(string path) : this(path, QueueAccessMode.SendAndReceive)
        {
        }

        public MessageQueue(string path, QueueAccessMode accessMode)
        {
            var name = path.Trim();
            if (name.StartsWith(FormatNamePrefix, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(name.IndexOf(':', FormatNamePrefix.Length) + 1);
            var journal = name.EndsWith(JournalSuffix, StringComparison.OrdinalIgnoreCase);
            if (journal)
                name = name.Substring(0, name.Length - JournalSuffix.Length);
            var parts = name.Split('\\');
            var machine = parts[0];
            // Any path naming another machine is rejected here, in the constructor, while
            // System.Messaging accepts paths of queues on remote machines.
            if (parts.Length < 2 || !(machine == "." || machine.Equals("localhost", StringComparison.OrdinalIgnoreCase) || machine == "127.0.0.1" || machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "Not a queue path of this machine: " + path);
            QueueName = string.Join("\\", parts, 1, parts.Length - 1);
            FormatName = "DIRECT=OS:" + Environment.MachineName + "\\" + QueueName + (journal ? JournalSuffix : "");
            _folder = Path.Combine(new[] { Root }.Concat(parts.Skip(1).Select(p => p.ToLowerInvariant())).ToArray());
            if (journal)
                _folder = Path.Combine(_folder, "journal");
            else
                _journal = Path.Combine(_folder, "journal");
            MessageReadPropertyFilter = new MessagePropertyFilter();
            Formatter = new XmlMessageFormatter(new Type[0]);
        }

        static string Root
        {
            get
            {
                if (_root == null)
                {
                    var folder = ConfigurationManager.AppSettings["MessageQueueFolder"];
                    _root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "MessageQueues") : folder);
                }
                return _root;
            }
        }

        /// <summary>
        /// Folders hold no connections, so there is nothing to cache.
        /// </summary>
        public static bool EnableConnectionCache { get; set; }

        public static MessageQueue Create(string path)
        {
            var queue = new MessageQueue(path);
            if (Directory.Exists(queue._folder))
                throw new MessageQueueException(MessageQueueErrorCode.QueueExists, "Queue already exists: " + path);
            Directory.CreateDirectory(queue._folder);
            return queue;
        }

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            return QueuesIn(machineName, "private$\\");
        }

        public static MessageQueue[] GetPublicQueuesByMachine(string machineName)
        {
            return QueuesIn(machineName, "");
        }

        /// <summary>
        /// The machine name only goes into the returned paths, and the local folder is listed
        /// whatever machine is named, where System.Messaging asks that machine for its queues.
        /// </summary>
        static MessageQueue[] QueuesIn(string machineName, string prefix)
        {
            var folder = Path.Combine(Root, prefix.TrimEnd('\\'));
            if (!Directory.Exists(folder))
                return new MessageQueue[0];
            return Directory.GetDirectories(folder).Select(Path.GetFileName).Where(n => !n.EndsWith("$"))
                .Select(n => new MessageQueue(machineName + "\\" + prefix + n)).ToArray();
        }

        public string QueueName { get; private set; }

        public string FormatName { get; private set; }

        public MessagePropertyFilter MessageReadPropertyFilter { get; set; }

        public IMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        public void Send(object obj)
        {
            Send(obj, null);
        }

        /// <summary>
        /// Writes the message as a file; in a transaction it shows in the queue at Commit. File names
        /// sort by priority, then by time sent.
        /// </summary>
        public void Send(object obj, MessageQueueTransaction transaction)
        {
            CheckExists();
            var message = obj as Message ?? new Message { Body = obj };
            if (message.BodyToSend != null)
                (message.Formatter ?? Formatter).Write(message, message.BodyToSend);
            // Ids here are the file name (priority digit, send ticks, GUID), not
            // System.Messaging's GUID-backslash-number form, so ReceiveById works only with Ids
            // this code made.
            message.Id = string.Format("{0}{1:D19}_{2:N}", 7 - (int)message.Priority, DateTime.UtcNow.Ticks, Guid.NewGuid());
            var temp = Path.Combine(_folder, message.Id + ".tmp");
            using (var writer = new BinaryWriter(File.Create(temp)))
                message.WriteTo(writer);
            if (transaction == null)
                File.Move(temp, Path.ChangeExtension(temp, ".msg"));
            else
                transaction.Add(temp);
        }

        public Message Peek(TimeSpan timeout)
        {
            return Wait(timeout, false, CancellationToken.None);
        }

        public Message Receive()
        {
            return Wait(Timeout.InfiniteTimeSpan, true, CancellationToken.None);
        }

        public Message ReceiveById(string id)
        {
            CheckExists();
            var message = Read(Path.Combine(_folder, id + ".msg"), true);
            if (message == null)
                throw new InvalidOperationException("Message requested was not found in the queue: " + id);
            return message;
        }

        public Message[] GetAllMessages()
        {
            CheckExists();
            return Files().Select(f => Read(f, false)).Where(m => m != null).ToArray();
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            CheckExists();
            return new MessageEnumerator(this, Files());
        }

        public void Purge()
        {
            CheckExists();
            foreach (var file in Files())
                File.Delete(file);
        }

        /// <summary>
        /// Ends the receives begun on this queue; it can be used again afterwards.
        /// </summary>
        public void Close()
        {
            var closing = _closing;
            _closing = new CancellationTokenSource();
            closing.Cancel();
        }

        /// <summary>
        /// Receives the next message on a thread of its own, then raises ReceiveCompleted, unless the
        /// queue is closed first.
        /// </summary>
        public IAsyncResult BeginReceive()
        {
            CheckExists();
            var token = _closing.Token;
            var receive = Task.Factory.StartNew(() => Wait(Timeout.InfiniteTimeSpan, true, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            receive.ContinueWith(t =>
            {
                var handler = ReceiveCompleted;
                if (handler != null && (t.IsFaulted || (!t.IsCanceled && t.Result != null)))
                    handler(this, new ReceiveCompletedEventArgs(t));
            }, TaskScheduler.Default);
            return receive;
        }

        public Message EndReceive(IAsyncResult asyncResult)
        {
            return ((Task<Message>)asyncResult).GetAwaiter().GetResult();
        }

        void CheckExists()
        {
            if (!Directory.Exists(_folder))
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue does not exist: " + FormatName);
        }

        string[] Files()
        {
            var files = Directory.GetFiles(_folder, "*.msg");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        /// <summary>
        /// Waits for the first message; null once the token is cancelled.
        /// </summary>
        Message Wait(TimeSpan timeout, bool remove, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                CheckExists();
                foreach (var file in Files())
                {
                    var message = Read(file, remove);
                    if (message != null)
                        return message;
                }
                if (timeout >= TimeSpan.Zero && watch.Elapsed >= timeout)
                    throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
                if (token.WaitHandle.WaitOne(PollMilliseconds))
                    return null;
            }
        }

        /// <summary>
        /// Reads a message file, taking it out of the queue when remove is set; null when another
        /// reader took it first or it expired.
        /// </summary>
        internal Message Read(string file, bool remove)
        {
            var path = remove ? file + ".taken" : file;
            try
            {
                if (remove)
                    File.Move(file, path);
                Message message;
                using (var reader = new BinaryReader(File.OpenRead(path)))
                    message = new Message(reader, Path.GetFileNameWithoutExtension(file), File.GetLastWriteTimeUtc(path), MessageReadPropertyFilter, Formatter);
                if (message.ExpiresUtc < DateTime.UtcNow.Ticks)
                {
                    MoveOrDelete(path, message.UseDeadLetterQueue ? Path.Combine(Root, "system$", "deadletter") : null, file);
                    return null;
                }
                if (remove)
                    MoveOrDelete(path, Directory.Exists(_journal) ? _journal : null, file);
                return message;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        static void MoveOrDelete(string path, string folder, string file)
        {
            if (folder == null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(folder);
            File.Move(path, Path.Combine(folder, Path.GetFileName(file)));
        }
    }

    /// <summary>
    /// Walks the messages a queue held when it was made, skipping those received since.
    /// </summary>
    public class MessageEnumerator : IDisposable
    {
        readonly MessageQueue _queue;
        readonly string[] _files;
        int _index = -1;

        internal MessageEnumerator(MessageQueue queue, string[] files)
        {
            _queue = queue;
            _files = files;
        }

        public Message Current { get; private set; }

        /// <summary>
        /// System.Messaging's enumerator is a dynamic cursor that also reaches messages arriving
        /// later; this one walks only the files listed when it was made and has no RemoveCurrent or
        /// Reset.
        /// </summary>
        public bool MoveNext()
        {
            Current = null;
            while (Current == null && ++_index < _files.Length)
                Current = _queue.Read(_files[_index], false);
            return Current != null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Holds the messages sent in it until Commit; Dispose drops those not committed.
    /// </summary>
    public class MessageQueueTransaction : IDisposable
    {
        readonly List<string> _files = new List<string>();
        bool _begun;

        public void Begin()
        {
            _begun = true;
        }

        internal void Add(string file)
        {
            if (!_begun)
                throw new InvalidOperationException("The transaction has not begun.");
            _files.Add(file);
        }

        /// <summary>
        /// Commit on a transaction that was never begun does nothing here, where System.Messaging
        /// throws InvalidOperationException.
        /// </summary>
        public void Commit()
        {
            foreach (var file in _files)
                File.Move(file, Path.ChangeExtension(file, ".msg"));
            _files.Clear();
            _begun = false;
        }

        public void Dispose()
        {
            foreach (var file in _files)
                File.Delete(file);
            _files.Clear();
        }
    }
}
