/*
 * Tests the MSMQ and file-queue code against real private queues. Queues.Reset deletes the
 * MessageQueueFolder storage and the file-queue folder and recreates six queues; it runs before
 * each MessageQTests test and once for DataSourceFixture. RecordingHost takes the place of the
 * scripting host and stores every dispatched script call and transaction entry under locks, since
 * data-source listeners call it from their own threads; tests wait for its entries with
 * Queues.WaitFor. MsMqDataSourceTests share one running MsMqDataSource from DataSourceFixture,
 * which also swaps ScriptEngine.QueueLibrary and puts the old one back on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.MessageQ;
using RENRITIA.Library.MessageQ.Helpers;
using RENRITIA.Library.Scripting;
using Xunit;

namespace RENRITIA.Library.Tests
{
    /// <summary>
    /// Records what the MessageQ classes hand to their host; a script named "Throw" fails.
    /// </summary>
    public class RecordingHost : IScriptingManagerHost
    {
        /// <summary>
        /// Each entry is source, script name, message and arguments, in that order.
        /// </summary>
        public readonly List<string[]> Sent = new List<string[]>();
        public readonly List<TransactionEntry> Entries = new List<TransactionEntry>();

        public bool IsSystemReady() { return true; }
        public bool ScriptExists(string name) { return true; }
        public object ExecuteScript(string name, string context, object arguments) { return null; }
        /// <summary>
        /// Routed through SendMessage so that both paths are recorded alike and both fail for
        /// "Throw".
        /// </summary>
        public void CreateMessage(string source, string name, string message, string args = "") { SendMessage(source, name, message, args); }
        public void LogMessage(ScriptLogMessageArgs msg) { }
        public void CreateTransactionEntry(TransactionEntry entry) { lock (Entries) Entries.Add(entry); }
        public void SetInformationStatistics(string key, object stats) { }
        public bool SendEmail(FailureEvent args) { return true; }
        public void SendSMS(FailureEvent fe) { }

        public void SendMessage(string source, string name, string message, string args = "")
        {
            // Throws before recording, so a "Throw" dispatch adds no entry of its own.
            if (name == "Throw")
                throw new InvalidOperationException("No script named Throw");
            lock (Sent) Sent.Add(new[] { source, name, message, args });
        }

        /// <summary>
        /// Waits for the message after the first <paramref name="before"/> ones.
        /// </summary>
        public string[] WaitForSent(int before, int seconds = 10)
        {
            // WaitFor gives up quietly after the timeout; if nothing arrived, Sent[before] then
            // throws and fails the test. Example: with before = 3 it waits until Count reaches 4
            // and returns Sent[3].
            Queues.WaitFor(() => Sent.Count > before, seconds);
            lock (Sent) return Sent[before];
        }
    }

    /// <summary>
    /// The queues of the tests' App.config, made afresh under the MessageQueueFolder setting.
    /// </summary>
    public static class Queues
    {
        /// <summary>
        /// Resolved once, from the base directory and the MessageQueueFolder setting; the queues'
        /// files sit under it.
        /// </summary>
        public static readonly string Root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["MessageQueueFolder"]);
        /// <summary>
        /// Relative, so it resolves against the current directory.
        /// </summary>
        public const string FileQueues = "filequeues";

        public static void Reset()
        {
            // Where skips folders that don't exist yet, so the first run doesn't throw.
            foreach (var folder in new[] { Root, FileQueues }.Where(Directory.Exists))
                Directory.Delete(folder, true);
            // Only these six are MSMQ queues; "files" is a folder under FileQueues, and "context"
            // is created by the test that needs it.
            foreach (var name in new[] { "text", "json", "binary", "activex", "xml", "string" })
                MessageQueue.Create(Path(name));
        }

        /// <summary>
        /// Path of a private queue on the local machine.
        /// </summary>
        public static string Path(string name) { return @".\private$\" + name; }

        /// <summary>
        /// The queue's folder on disk; deleting it makes the queue disappear under code that is
        /// using it.
        /// </summary>
        public static string Folder(string name) { return System.IO.Path.Combine(Root, "private$", name); }

        /// <summary>
        /// Polls every 20 ms until done holds or the time runs out; it never fails by itself,
        /// callers assert afterwards.
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
                Thread.Sleep(20);
        }
    }

    public class MessageQTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a fresh host and client.
        /// </summary>
        readonly RecordingHost _host = new RecordingHost();
        readonly MsMqClient _client = new MsMqClient();

        public MessageQTests()
        {
            // The queues are recreated before the client is initialized.
            Queues.Reset();
            _client.Initialize(_host);
        }

        /// <summary>
        /// raw is the expected body decoded as UTF-8, with a JSON string keeping its quotes; null
        /// rows compare only the read body. The activex queue has no formatter entry, so the reader
        /// keeps its default.
        /// </summary>
        [Theory]
        [InlineData("text", "body")]
        [InlineData("json", "\"body\"")]
        [InlineData("xml", null)]
        [InlineData("binary", null)]
        [InlineData("activex", "body")]
        public void MsMqClientSendsWithTheQueuesFormatterAndParametersAndHelpersReadIt(string queue, string raw)
        {
            // The last argument is a JSON set of message parameters; the priority is given by
            // name, and both values are checked at the end.
            _client.Enqueue(queue, "body", "label", "{\"Priority\":\"High\",\"Recoverable\":false}");
            // Only configured queue names are accepted.
            Assert.Throws<KeyNotFoundException>(() => _client.Enqueue("nosuchqueue", "body", "label"));

            var reader = new MessageQueue(Queues.Path(queue));
            // Each reader formatter must match the one the client used for that queue; the XML
            // formatter needs the body types it may meet.
            var formatters = new Dictionary<string, IMessageFormatter>
            {
                { "text", new TextMessageFormatter() }, { "json", new JsonMessageFormatter() },
                { "xml", new XmlMessageFormatter(new[] { typeof(string), typeof(DispatchMessage) }) }, { "binary", new BinaryMessageFormatter() }
            };
            if (formatters.ContainsKey(queue))
                reader.Formatter = formatters[queue];
            // Receive blocks until a message arrives and takes it off the queue.
            var message = reader.Receive();
            Assert.Equal("body", message.ReadMessageBody());
            if (raw != null)
                Assert.Equal(raw, message.ReadRawData(Encoding.UTF8));
            Assert.Equal("label", message.Label);
            Assert.Equal(MessagePriority.High, message.Priority);
            Assert.False(message.Recoverable);
        }

        [Fact]
        public void PeekOnAnEmptyQueueTimesOutWithIOTimeout()
        {
            // Peek on an empty queue throws once its timeout ends instead of returning null.
            var e = Assert.Throws<MessageQueueException>(() => new MessageQueue(Queues.Path("text")).Peek(TimeSpan.FromMilliseconds(50)));
            Assert.Equal(MessageQueueErrorCode.IOTimeout, e.MessageQueueErrorCode);
        }

        [Fact]
        public void FileWriterWritesAFilePerMessageAndRecordsTheSend()
        {
            var writer = new FileWriter();
            writer.Initialize(_host);
            // The label "id?a=1" holds characters that the file name leaves out.
            writer.Enqueue("files", "one", "id?a=1");
            writer.Enqueue("files", "two", "id2");

            // One .msg file per message, in a folder named after the queue under FileQueues.
            var files = Directory.GetFiles(Path.Combine(Queues.FileQueues, "files"), "*.msg");
            // File names don't give the send order, so the bodies are sorted before comparing.
            Assert.Equal(new[] { "one", "two" }, files.Select(File.ReadAllText).OrderBy(s => s));
            // "id?a=1" shows up as "ida1" in the file name, with '?' and '=' dropped.
            Assert.Contains(files, f => f.Contains("_ida1_"));
            // The transaction entries keep the label unchanged.
            Assert.Equal(new[] { "id?a=1", "id2" }, _host.Entries.Select(e => e.Name));
            // "text" is an MSMQ queue, so the file writer refuses it.
            Assert.Throws<ApplicationException>(() => writer.Enqueue("text", "one", "id3"));
        }

        [Fact]
        public void QueueLibrarySendsToTheClientOfEachQueueAndTracesWhileEnabled()
        {
            var library = new ScriptingQueueLibrary();
            library.Initialize(_host);
            var trace = Path.Combine(Queues.FileQueues, "trace");
            // While tracing is on, each enqueued body is also written into the trace folder.
            library.Trace(true, trace);
            library.Enqueue("files", "to file", "f1");
            library.Enqueue("string", "to msmq", "m1");
            library.Trace(false, trace);
            library.Enqueue("string", "untraced", "m2");

            Assert.Equal("to file", File.ReadAllText(Directory.GetFiles(Path.Combine(Queues.FileQueues, "files")).Single()));
            var queue = new MessageQueue(Queues.Path("string")) { Formatter = new TextMessageFormatter() };
            // The message sent after tracing stopped still reaches its queue.
            Assert.Equal(new[] { "to msmq", "untraced" }, queue.GetAllMessages().Select(m => m.Body));
            // Only the two messages sent while tracing was on are in the trace folder.
            Assert.Equal(new[] { "to file", "to msmq" }, Directory.GetFiles(trace).Select(File.ReadAllText).OrderBy(s => s));
            Assert.Throws<KeyNotFoundException>(() => library.Enqueue("nosuchqueue", "x", "y"));
        }

        [Fact]
        public void PollingQueueRaisesReceiveMessageAndTakesTheMessage()
        {
            var received = new List<string>();
            var polling = new MsMqPollingQueue();
            polling.ConnectQueue("string", new MsMqQueueProperties());
            // The handler runs on the polling thread, hence the lock; its exception for label
            // "bad" must not stop polling.
            polling.ReceiveMessage += (sender, m) =>
            {
                lock (received) received.Add(m.ReadRawData(Encoding.UTF8));
                if (m.Label == "bad")
                    throw new InvalidOperationException("bad");
            };
            polling.Listen();
            _client.Enqueue("string", "failing", "bad");
            _client.Enqueue("string", "polled", "p");
            // Waits for both messages, then stops the thread before asserting.
            Queues.WaitFor(() => received.Count > 1);
            polling.CancelListen();

            Assert.Equal(new[] { "failing", "polled" }, received);
            // The message whose handler threw is taken off the queue as well.
            Assert.Empty(polling.ProcessQueue.GetAllMessages());
        }

        [Fact]
        public void PollingQueueWithoutAConnectionErrorHandlerStopsWhenItsQueueGoes()
        {
            var polling = new MsMqPollingQueue();
            polling.ConnectQueue("string", new MsMqQueueProperties());
            polling.ReceiveMessage += (sender, m) => { };
            polling.Listen();
            // Removes the queue under the running poller, with no connection error handler set.
            Directory.Delete(Queues.Folder("string"), true);
            // The polling thread must end by itself within 15 seconds.
            Assert.True(polling.RunningThread.Join(TimeSpan.FromSeconds(15)));
            // WaitOne(0) checks without blocking that ThreadRunning is signaled.
            Assert.True(polling.ThreadRunning.WaitOne(0));
        }

        [Fact]
        public void QueuesAreFoundByTheirWholeName()
        {
            // "context" ends in "text", so after "text" is deleted, a lookup that matched only
            // part of a name would return it.
            MessageQueue.Create(Queues.Path("context"));
            Directory.Delete(Queues.Folder("text"), true);
            Assert.Null(MsMqListeningQueue.Get("text"));
            Assert.Null(MsMqBridgeListenerQueue.Get("text"));
            Assert.Null(MsMqPollingQueue.Get("text"));
            // QueueName has no ".\" machine prefix.
            Assert.Equal(@"private$\context", MsMqListeningQueue.Get("context").QueueName);
        }

        [Fact]
        public void JsonBodyMakesNoTypeButADispatchMessage()
        {
            var queue = new MessageQueue(Queues.Path("json")) { Formatter = new JsonMessageFormatter() };
            // Messages come back in the order they were sent, so the first Receive gets the
            // DispatchMessage.
            queue.Send(new DispatchMessage { Name = "typed" });
            queue.Send(new FailureEvent { Name = "other" });
            // A DispatchMessage body is deserialized back into its type.
            Assert.Equal("typed", ((DispatchMessage)queue.Receive().Body).Name);
            // Any other type is not rebuilt; its JSON comes back as text.
            Assert.Contains("\"Name\":\"other\"", queue.Receive().ReadMessageBody());
        }

        [Fact]
        public void DataSourceHandsMessagesToTheHostCountsThemAndStops()
        {
            var source = new MsMqDataSource();
            source.Initialize(_host);
            source.Start();
            _client.Enqueue("text", "hello", "Greet");
            // The host throws for a script named "Throw", so this message fails.
            _client.Enqueue("text", "boom", "Throw");
            // Waits until a second entry is recorded, since the failing dispatch records nothing
            // itself.
            _host.WaitForSent(1);

            Assert.Equal(new[] { "MSMQ:text", "Greet", "hello" }, _host.Sent[0].Take(3));
            // The failure is reported as a call to TextDefault whose arguments hold the error
            // message in JSON.
            Assert.Equal("TextDefault", _host.Sent[1][1]);
            Assert.Equal("No script named Throw", (string)JObject.Parse(_host.Sent[1][3])["ErrorMessage"]);
            var state = source.GetState().Sources.Single(s => s.Name == "text");
            // Both messages count as processed, the failed one also as an error, and the queue is
            // left empty.
            Assert.Equal(new[] { 2L, 1L, 0L }, new[] { state.Processed, state.Error, state.Pending });

            source.Stop();
            _client.Enqueue("text", "after stop", "Greet");
            // Gives a listener time to pick the message up; after Stop nothing is dispatched and
            // the message stays on the queue.
            Thread.Sleep(200);
            Assert.Equal(2, _host.Sent.Count);
            Assert.Single(new MessageQueue(Queues.Path("text")).GetAllMessages());
        }
    }

    /// <summary>
    /// One MsMqDataSource listening on the configured queues, with a day-old and a new message in the
    /// journals of a listened queue and of two written ones.
    /// </summary>
    public class DataSourceFixture : IDisposable
    {
        public readonly RecordingHost Host = new RecordingHost();
        public readonly MsMqClient Client = new MsMqClient();
        public readonly MsMqDataSource Source = new MsMqDataSource();
        public readonly List<string[]> Journals = new List<string[]>();
        /// <summary>
        /// ScriptEngine.QueueLibrary is static, so its value is kept here and put back in Dispose.
        /// </summary>
        readonly IScriptingQueryLibrary _savedLibrary = ScriptEngine.QueueLibrary;

        public DataSourceFixture()
        {
            Queues.Reset();
            foreach (var name in new[] { "binary", "xml", "string" })
            {
                // The queue's journal is opened by the ";JOURNAL" suffix on its path.
                var journal = MessageQueue.Create(Queues.Path(name) + ";JOURNAL");
                var files = new[] { "old", "new" }.Select(body =>
                {
                    var message = new Message { Body = body };
                    journal.Send(message);
                    // Each journal message is expected as a file named by its message id in the
                    // queue's journal folder.
                    return Path.Combine(Queues.Folder(name), "journal", message.Id + ".msg");
                }).ToArray();
                // Only the first file is backdated two days, so only it is old enough to purge.
                File.SetLastWriteTimeUtc(files[0], DateTime.UtcNow.AddDays(-2));
                Journals.Add(files);
            }
            Client.Initialize(Host);
            var library = new ScriptingQueueLibrary();
            library.Initialize(Host);
            // Installed before Start so that bridged messages go through this library and its
            // host.
            ScriptEngine.QueueLibrary = library;
            Source.Initialize(Host);
            Source.Start();
        }

        public void Dispose()
        {
            // Stopped before the library is swapped back, so no listener uses the restored one.
            Source.Stop();
            ScriptEngine.QueueLibrary = _savedLibrary;
        }
    }

    /// <summary>
    /// One fixture serves every test of the class, so the source keeps running and tests count the
    /// host's entries before sending instead of expecting zero.
    /// </summary>
    public class MsMqDataSourceTests : IClassFixture<DataSourceFixture>
    {
        readonly DataSourceFixture _f;

        public MsMqDataSourceTests(DataSourceFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// A plain label names the script and is passed as MessageLabel; "Script?a=1&amp;b=two"
        /// names Script with b = two in its arguments; an empty label gives msmq_unknown_message; a
        /// JSON body's type gives Json_ and the type, otherwise Json_JsonDefault; binary queues use
        /// BinaryDefault.
        /// </summary>
        [Theory]
        [InlineData("text", "LabelScript", "hello", "LabelScript", "MessageLabel", "LabelScript")]
        [InlineData("text", "Script?a=1&b=two", "hello", "Script", "b", "two")]
        [InlineData("text", "", "hello", "msmq_unknown_message", null, null)]
        [InlineData("json", "label", "{\"type\":\"Order\"}", "Json_Order", "MessageLabel", "label")]
        [InlineData("json", "label", "{\"other\":1}", "Json_JsonDefault", null, null)]
        [InlineData("binary", "Label", "payload", "BinaryDefault", "MessageLabel", "Label")]
        public void DataSourceNamesTheScriptByLabelJsonPathOrDefault(string queue, string label, string body, string script, string argument, string value)
        {
            var before = _f.Host.Sent.Count;
            // JSON queues are sent a JObject, so the body is JSON and not a quoted string.
            if (queue == "json")
                _f.Client.Enqueue(queue, JObject.Parse(body), label);
            else
                _f.Client.Enqueue(queue, body, label);
            var sent = _f.Host.WaitForSent(before);

            // The first three fields are the source, the script and the body text as sent.
            Assert.Equal(new[] { "MSMQ:" + queue, script, body }, sent.Take(3));
            if (argument != null)
                Assert.Equal(value, (string)JObject.Parse(sent[3])[argument]);
        }

        [Fact]
        public void BridgeForwardsToTheTargetQueueThroughTheQueueLibrary()
        {
            // The message must be taken off activex and end up, body unchanged, as a file in the
            // "files" file queue.
            _f.Client.Enqueue("activex", "bridged", "bridge");
            var folder = Path.Combine(Queues.FileQueues, "files");
            var queue = new MessageQueue(Queues.Path("activex"));
            // Waits for the file and for the empty queue together, since these can happen at
            // different moments.
            Queues.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0 && queue.GetAllMessages().Length == 0);

            Assert.Equal("bridged", File.ReadAllText(Directory.GetFiles(folder).Single()));
            Assert.Empty(queue.GetAllMessages());
        }

        [Fact]
        public void BinaryQueueHandsOnTheRawBodyOfAnObjectThatIsNoString()
        {
            var before = _f.Host.Sent.Count;
            // A binary-formatted object that is not a string.
            new MessageQueue(Queues.Path("binary")) { Formatter = new BinaryMessageFormatter() }.Send(new Version(1, 2));
            // The host gets the raw body as text, which names the serialized type instead of a
            // readable value.
            Assert.Contains("System.Version", _f.Host.WaitForSent(before)[2]);
        }

        [Fact]
        public void WatchThreadReconnectsAFailedListenerAndPurgesOldJournalMessages()
        {
            // Deleting the queue's folder makes its listener fail; the state reports Error for it.
            Directory.Delete(Queues.Folder("json"), true);
            Queues.WaitFor(() => _f.Source.GetState().Sources.Any(s => s.Name == "json" && s.Status == "Error"));
            MessageQueue.Create(Queues.Path("json"));
            var before = _f.Host.Sent.Count;
            _f.Client.Enqueue("json", JObject.Parse("{\"type\":\"Back\"}"), "x");

            // Up to 70 seconds, because the reconnect waits for the watch thread's next round.
            Assert.Equal("Json_Back", _f.Host.WaitForSent(before, 70)[1]);
            Assert.Equal("Connected", _f.Source.GetState().Sources.First(s => s.Name == "json").Status);
            // Waits until every backdated journal file is gone.
            Queues.WaitFor(() => _f.Journals.All(j => !File.Exists(j[0])));
            // Each queue's entry is old then new, so the old file must be purged and the new one
            // kept.
            Assert.All(_f.Journals, j => Assert.Equal(new[] { false, true }, j.Select(File.Exists)));
        }
    }
}
