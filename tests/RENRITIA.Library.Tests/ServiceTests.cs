/*
 * Integration tests that drive a ScriptingManagerHost against a freshly built database. Each test
 * first registers scripts through AddScript, then either starts the host on BaseAddress and calls
 * it over HTTP, or loads the scripts and runs single ProcessMessages passes by hand. Messages are
 * created with Store and read back by id to check the status each pass saved. The mail test also
 * runs a small SMTP listener on a second thread to capture what failure handling sends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Services.ServiceModel;
using Xunit;

namespace RENRITIA.Library.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Start listens on this loopback address on port 8731, and the HTTP calls in the tests are
        /// sent to it.
        /// </summary>
        const string BaseAddress = "http://127.0.0.1:8731/";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host as well as a
        /// database recreated by the constructor.
        /// </summary>
        readonly ScriptingManagerHost _Host = new ScriptingManagerHost();

        public ServiceTests()
        {
            TestDatabase.Create();
        }

        /// <summary>
        /// Saves an active type and stores properties as JSON only when they are given. The record
        /// is then read back by name and made production, so Save must come before Get.
        /// </summary>
        static void AddScript(string name, MessageTypeEnum kind, string script, object properties = null)
        {
            DispatchMessageTypeAdapter.Save(new DispatchMessageType { Name = name, MessageType = kind.ToString(), Script = script, Active = 1,
                Configuration = properties == null ? null : JsonConvert.SerializeObject(properties) });
            DispatchMessageTypeAdapter.MakeProduction(DispatchMessageTypeAdapter.Get(name));
        }

        /// <summary>
        /// Creates a message with data "data", setting TargetQueueName only when a queue is given.
        /// It then returns element 0 of GetPreviousMessageTypes(name, 1), which the tests treat as
        /// the message just created. An empty result throws.
        /// </summary>
        static DispatchMessage Store(string name, string queue = null)
        {
            new BaseContext().CreateDispatchMessage(name, "data", queue == null ? null : new { TargetQueueName = queue });
            return DispatchMessageAdapter.GetPreviousMessageTypes(name, 1)[0];
        }

        /// <summary>
        /// Reads the status again by id, so changes that processing made after Store are seen.
        /// </summary>
        static string Status(DispatchMessage message)
        {
            return DispatchMessageAdapter.Get(message.Id).Status;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), then asserts once more so that a
        /// timeout fails the test.
        /// </summary>
        static void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void StartedServiceRunsTasksEventsEndpointsAndTheManagementApi()
        {
            AddScript("Echo", MessageTypeEnum.Endpoint, "return Ctx.Content + \"/\" + Ctx.User;");
            AddScript("Hello", MessageTypeEnum.Event, "Ctx.State.Set(\"hello\", Ctx.Data);");
            AddScript("Tick", MessageTypeEnum.Task, "ctx.CreateDispatchMessage(\"Hello\", \"from task\");", new TaskScriptProperties { ExecuteOnStartup = true });
            _Host.Start(BaseAddress);
            try
            {
                // The content goes in the ctx query value, and the reply is a JSON string. "hi/"
                // shows that Ctx.User is empty for this call.
                Assert.Equal("hi/", JsonConvert.DeserializeObject<string>(SimpleRestClient.Get(BaseAddress + "EndPoint/Echo?ctx=hi", "", "")));
                // The expected text keeps the JSON quotes around the content, and the space, plus
                // and hash arrive unchanged.
                Assert.Equal("\"a b+c#d\"/", new BaseContext().InvokeEndpoint(BaseAddress, "Echo", "a b+c#d"));
                new BaseContext().InvokeScript(BaseAddress, "Echo", "y");
                new BaseContext().InvokeScript(BaseAddress, "Hello", "café");
                // Hello stored Ctx.Data under "hello", so this checks that the non-ASCII text
                // survived the call.
                Assert.Equal("café", new StateHelper().Get("hello"));
                // An unknown script name must raise an exception whose message says it is not
                // running.
                Assert.Contains("not running", Assert.Throws<Exception>(() => new BaseContext().InvokeScript(BaseAddress, "Nope", "")).Message);
                Assert.Contains("\"Name\":\"Tick\"", SimpleRestClient.Get(BaseAddress + "Scripts/Stats", "", ""));

                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(BaseAddress + "CreateMessage", JsonConvert.SerializeObject(new ExecuteScriptMessage { Name = "Hello", Context = "posted", UserDefinedKey = "k1" }));
                }
                WaitFor(() => DispatchMessageAdapter.Get("k1").Status == StatusTypes.Complete);
                WaitFor(() => DispatchMessageAdapter.GetPreviousMessageTypes("Hello", 5).Any(a => a.Data == "from task" && a.Status == StatusTypes.Complete));
                Assert.Contains("\"TodayMessageCount\":2", SimpleRestClient.Get(BaseAddress + "Messages/Summary", "", ""));
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion fails.
                _Host.Stop();
            }
        }

        /// <summary>
        /// A null script saves no type, so the message has no handler and must fail with the error
        /// shown in that row.
        /// </summary>
        [Theory]
        [InlineData(null, "Failed", "No running event script named M")]
        [InlineData("", "Complete", null)]
        [InlineData("Ctx.SetReturnStatus(\"CompleteAck\");", "CompleteAck", null)]
        [InlineData("Ctx.ReEnqueue(TimeSpan.FromHours(1));", "NotProcessed", null)]
        [InlineData("throw new ApplicationException(\"boom\");", "Failed", "boom")]
        public void LoopSavesTheOutcomeOfEachMessage(string script, string status, string errors)
        {
            if (script != null)
                AddScript("M", MessageTypeEnum.Event, script, new EventProperties { SupressEmailNotify = true, SupressSMSNotify = true });
            _Host.LoadScripts();
            var message = Store("M");
            _Host.ProcessMessages();
            _Host.ProcessMessages();

            var saved = DispatchMessageAdapter.Get(message.Id);
            Assert.Equal(status, saved.Status);
            Assert.Equal(errors, saved.Errors);
            Assert.NotNull(saved.ProcessedTime);
            // Only the ReEnqueue row should push DoNotProcessUntil about an hour ahead. The
            // 59-minute bound leaves slack for the time the test takes.
            Assert.Equal(status == "NotProcessed", saved.DoNotProcessUntil > DateTime.UtcNow.AddMinutes(59));
            if (script != null)
                Assert.Equal(1, _Host.Scripts["M"].Statistic.ExecutionCount);
        }

        [Fact]
        public void FailureNotifiesByMailAndSmsUnlessSuppressed()
        {
            var mailFile = ConfigurationManager.AppSettings["MailConfigurationFile"];
            File.WriteAllText(mailFile, JsonConvert.SerializeObject(new NotificationConfigEx { Enable = true, MailServer = "127.0.0.1", Port = 8738,
                MailFrom = "dm@test", MailTo = { "ops@test" }, SMSTo = { "sms@test" } }));
            AddScript("Loud", MessageTypeEnum.Event, "throw new ApplicationException(\"boom\");", new EventProperties { NotifyOnFailure = "dev@test" });
            AddScript("Quiet", MessageTypeEnum.Event, "throw new ApplicationException(\"boom\");", new EventProperties { SupressEmailNotify = true, SupressSMSNotify = true });
            _Host.LoadScripts();

            var loud = Store("Loud");
            Store("Quiet");
            var mails = ReceiveMails(8738, () => _Host.ProcessMessages());

            // Two mails are expected, both for Loud: one to the configured and per-script
            // recipients, and one to the SMS address. Quiet sends none but still counts a failure.
            Assert.Equal(2, mails.Count);
            Assert.Contains("RCPT TO:<ops@test>", mails[0]);
            Assert.Contains("RCPT TO:<dev@test>", mails[0]);
            Assert.Contains("Loud failed on message " + loud.Id, mails[0]);
            Assert.Contains("boom", mails[0]);
            Assert.Contains("RCPT TO:<sms@test>", mails[1]);
            Assert.Equal(1, _Host.Scripts["Quiet"].Statistic.FailureCount);
        }

        /// <summary>
        /// A small SMTP server on 127.0.0.1 that keeps each mail's dialogue while the action runs.
        /// </summary>
        static List<string> ReceiveMails(int port, Action action)
        {
            var mails = new List<string>();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Connections are handled one after another. Each command line is recorded and
            // answered with 250, and after DATA the lines are collected up to the lone ".". When
            // listener.Stop makes AcceptTcpClient throw, the empty catch ends the thread.
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                        {
                            var mail = "";
                            writer.WriteLine("220 test");
                            for (var line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                            {
                                mail += line + "\n";
                                if (line == "DATA")
                                {
                                    writer.WriteLine("354 go");
                                    for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                                        mail += line + "\n";
                                }
                                writer.WriteLine("250 ok");
                            }
                            writer.WriteLine("221 bye");
                            // The lock guards the list that the calling thread returns after Join.
                            lock (mails)
                                mails.Add(mail);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            server.Start();
            action();
            // Lets mails still in transit after the action returns arrive before the listener is
            // stopped.
            Thread.Sleep(300);
            listener.Stop();
            server.Join();
            return mails;
        }

        [Fact]
        public void PausedScriptsMessagesWaitUntilResumed()
        {
            AddScript("P", MessageTypeEnum.Event, "");
            _Host.LoadScripts();
            var service = new DispatchManagementService(_Host);
            // The management service acts on the same host, so pausing here affects the passes
            // below.
            Assert.Equal("Paused", service.ExecuteScriptAction("pause", "P").State);
            var message = Store("P");

            _Host.ProcessMessages();
            // While the script is paused, a pass leaves its message in Processing. After resume,
            // the next pass completes it.
            Assert.Equal(StatusTypes.Processing, Status(message));
            service.ExecuteScriptAction("resume", "P");
            _Host.ProcessMessages();
            Assert.Equal(StatusTypes.Complete, Status(message));
        }

        [Fact]
        public void HeldQueueRunsInIdOrderUntilAcknowledgedOrCleared()
        {
            // Each message waits for an acknowledgement token made of "T" and its id.
            AddScript("Send", MessageTypeEnum.Event, "Ctx.SetPendingAcknowledgement(\"T\" + Ctx.Message.Id);");
            _Host.LoadScripts();
            var first = Store("Send", "q");
            var second = Store("Send", "q");
            var third = Store("Send", "q");
            var other = Store("Send");

            _Host.ProcessMessages();
            _Host.ProcessMessages();
            // Messages in queue q run one at a time in id order, so only the first reaches
            // PendingAck, while the unqueued message runs on its own.
            Assert.Equal(new[] { "PendingAck", "Processing", "Processing", "PendingAck" }, new[] { first, second, third, other }.Select(Status));
            var queue = _Host.GetQueues(false).Single();
            Assert.Equal(first.Id, queue.Message.Id);
            // The held queue's head is the first message, with two more waiting.
            Assert.Equal(2, queue.QueueCount);

            // Acknowledging the first token completes it, and the next pass runs the second
            // message.
            new BaseContext().AcknowledgeMessage("T" + first.Id);
            _Host.ProcessMessages();
            Assert.Equal(new[] { "CompleteAck", "PendingAck", "Processing" }, new[] { first, second, third }.Select(Status));

            // Clearing the lock without acknowledging the second message lets the next pass run
            // the third.
            _Host.ClearQueueLock("q", false);
            _Host.ProcessMessages();
            Assert.Equal(StatusTypes.PendingAck, Status(third));
            // CancelQueue reports success, cancels the waiting third message and leaves no queues
            // held.
            Assert.True(_Host.CancelQueue("q", "test"));
            Assert.Equal(StatusTypes.Cancelled, Status(third));
            Assert.Empty(_Host.GetQueues(false));
        }
    }
}
