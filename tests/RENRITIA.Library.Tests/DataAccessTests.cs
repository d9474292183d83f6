/*
 * Tests the message, message type and state adapters against a database, together with the state
 * and message helpers that scripts reach through BaseContext. xunit builds a new instance for
 * every test, so TestDatabase.Create in the constructor runs before each one. The assertions rely
 * on it leaving an empty database whose ids start again at 1. Add saves a message and returns the
 * id that GetPreviousMessageTypes lists first for that name. AddOneOfEachStatus seeds the status
 * mix that the topic and summary tests count.
 */
using System;
using System.Linq;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain;
using Xunit;

namespace RENRITIA.Library.Tests
{
    public class DataAccessTests
    {
        public DataAccessTests()
        {
            TestDatabase.Create();
        }

        static long Add(string name, string status, string key = null, string data = "data", string args = null, DateTime? created = null)
        {
            DispatchMessageAdapter.Save(new DispatchMessage { Name = name, Source = "test", Data = data, Status = status, UserDefinedKey = key, Arguments = args }, created);
            return DispatchMessageAdapter.GetPreviousMessageTypes(name, 1)[0].Id;
        }

        [Fact]
        public void MessagesAreStoredClaimedFoundAndMaintained()
        {
            var a = Add("Order", "NotProcessed", "T1", "alpha beta");
            var b = Add("Order", "NotProcessed", "T2");
            // Ten days old: it falls outside today's summary and is the only message old enough
            // for Purge(5) later.
            Add("Order", "Complete", created: DateTime.UtcNow.AddDays(-10));

            // Claiming takes the due NotProcessed messages in id order and marks them Processing,
            // which is why a second call returns nothing.
            var claimed = DispatchMessageAdapter.GetNewMessages();
            Assert.Equal(new[] { a, b }, claimed.Select(m => m.Id));
            Assert.All(DispatchMessageAdapter.Get(new[] { a, b }), m => Assert.Equal("Processing", m.Status));
            Assert.Empty(DispatchMessageAdapter.GetNewMessages());

            var msg = DispatchMessageAdapter.Get("T1");
            msg.Status = "Executing"; msg.ProcessedTime = DateTime.UtcNow; msg.Errors = "e";
            DispatchMessageAdapter.Save(msg);
            Assert.Equal("Executing", DispatchMessageAdapter.Get(a).Status);
            // Compared within a millisecond, since the stored time need not keep every tick.
            Assert.Equal(msg.ProcessedTime.Value, DispatchMessageAdapter.Get(a).ProcessedTime.Value, TimeSpan.FromMilliseconds(1));

            // At this point a is Executing and b is Processing, and both count as active. The ids
            // are sorted because the order is not part of the check.
            Assert.Equal(new[] { a, b }, DispatchMessageAdapter.FindActiveMessages("active", DateTime.UtcNow.AddHours(-1)).Select(m => m.Id).OrderBy(i => i));
            Assert.Equal(a, DispatchMessageAdapter.FindMessages(new SearchArguments { SearchData = "beta" }).Single().Id);
            var summary = DispatchMessageAdapter.GetSummary();
            Assert.Equal(2, summary.TodayMessageCount);
            Assert.Equal(2, summary.ActiveMessages);

            // With true, the Executing message becomes Aborted while the Processing one goes back
            // to NotProcessed.
            DispatchMessageAdapter.Recover(true);
            Assert.Equal("Aborted", DispatchMessageAdapter.Get(a).Status);
            Assert.Equal("NotProcessed", DispatchMessageAdapter.Get(b).Status);
            // Cancelling a waiting message marks it Failed, and Resend makes it NotProcessed
            // again.
            Assert.True(DispatchMessageAdapter.Cancel(b));
            Assert.Equal("Failed", DispatchMessageAdapter.Get(b).Status);
            Assert.True(DispatchMessageAdapter.Resend(b));
            Assert.Equal("NotProcessed", DispatchMessageAdapter.Get(b).Status);

            DispatchMessageAdapter.SetMessageList(new ResetMessageList { Status = "Redo", IdList = { a, b } }, "");
            Assert.Equal(new[] { "Complete", "Redo" }, DispatchMessageAdapter.GetUniqueStatusList().OrderBy(s => s));
            // Only the ten-day-old Complete message is old enough, so exactly one row goes.
            Assert.Equal(1, DispatchMessageAdapter.Purge(5));
            // The status "Delete" removes the listed messages instead of setting a status, so once
            // b is deleted no Order message is left.
            DispatchMessageAdapter.SetMessageList(new ResetMessageList { Status = "Delete", IdList = { a } }, "");
            DispatchMessageAdapter.Delete(b);
            Assert.Empty(DispatchMessageAdapter.GetPreviousMessageTypes("Order", 10));

            var package = DispatchMessageAdapter.CreatePackage("P1");
            package.Name = "P2";
            DispatchMessageAdapter.SetPackage(package);
            DispatchMessageTypeAdapter.Save(new DispatchMessageType { Name = "S", MessageType = "Event", PackageId = package.Id });
            Assert.Equal("P2", DispatchMessageAdapter.GetPackages().Single().Name);
            // Deleting a package keeps its message type but clears the type's PackageId.
            DispatchMessageAdapter.DeletePackage(package);
            Assert.Empty(DispatchMessageAdapter.GetPackages());
            Assert.Null(DispatchMessageTypeAdapter.Get("S").PackageId);
        }

        [Fact]
        public void ScriptTypesAreVersionedPromotedAndRemoved()
        {
            // A new type gets script version 1 as a development script (IsActive 0), so nothing
            // runs yet.
            DispatchMessageTypeAdapter.Save(new DispatchMessageType { Name = "Invoice", MessageType = "Event", Script = "v1", Active = 1 });
            var dev = DispatchMessageTypeAdapter.GetDevelopmentScripts().Single();
            Assert.Equal(new object[] { "v1", 1L, 0 }, new object[] { dev.Script, dev.Version, dev.IsActive });
            Assert.Empty(DispatchMessageTypeAdapter.GetRunningScripts());

            DispatchMessageTypeAdapter.MakeProduction(dev);
            var v2 = DispatchMessageTypeAdapter.SaveNewScriptVersion(new DispatchMessageScript { DispatchMessageTypeId = dev.Id, Script = "v2", Version = 2 });
            // Saving the same version again returns the existing script id instead of adding a
            // row.
            Assert.Equal(v2, DispatchMessageTypeAdapter.SaveNewScriptVersion(new DispatchMessageScript { DispatchMessageTypeId = dev.Id, Script = "v2", Version = 2 }));
            // Get by name gives the newest version, while the running script stays v1 because v2
            // has not been promoted.
            var latest = DispatchMessageTypeAdapter.Get("Invoice");
            Assert.Equal(new object[] { v2, "v2", 2L }, new object[] { latest.DispatchMessageScriptId, latest.Script, latest.Version });
            Assert.Equal("Invoice", DispatchMessageTypeAdapter.Get(v2).Name);
            var running = DispatchMessageTypeAdapter.GetRunningScripts().Single();
            Assert.Equal(new object[] { dev.DispatchMessageScriptId, "v1", 1 }, new object[] { running.DispatchMessageScriptId, running.Script, running.Active });

            latest.Script = "v2b";
            // The text of v2 is rewritten in place, and promoting it makes it the running script.
            // The history then holds two versions, exactly one of them active.
            DispatchMessageTypeAdapter.UpdateScriptVersion(latest);
            DispatchMessageTypeAdapter.MakeProduction(latest);
            Assert.Equal("v2b", DispatchMessageTypeAdapter.GetRunningScripts().Single().Script);
            Assert.Equal(new[] { 0, 1 }, DispatchMessageTypeAdapter.GetHistoryScripts(dev.Id).Select(s => s.IsActive).OrderBy(i => i));

            latest.Description = "changed";
            DispatchMessageTypeAdapter.Save(latest);
            DispatchMessageTypeAdapter.SetActive(dev.Id, false);
            Assert.Equal(new object[] { "changed", 0 }, new object[] { DispatchMessageTypeAdapter.Get("Invoice").Description, DispatchMessageTypeAdapter.Get("Invoice").Active });
            Assert.True(DispatchMessageTypeAdapter.NameExists("Invoice"));

            // After reverting v2 the newest script is v1 again. Deleting the type then removes its
            // name and its whole script history.
            DispatchMessageTypeAdapter.Revert(v2);
            Assert.Equal("v1", DispatchMessageTypeAdapter.Get("Invoice").Script);
            DispatchMessageTypeAdapter.Delete(dev.Id);
            Assert.False(DispatchMessageTypeAdapter.NameExists("Invoice"));
            Assert.Empty(DispatchMessageTypeAdapter.GetHistoryScripts(dev.Id));
        }

        [Fact]
        public void StateRowsAreSetFoundAndPurged()
        {
            Assert.True(DispatchMessageStateAdapter.AddState("job", "a"));
            Assert.True(DispatchMessageStateAdapter.AddState("job", "b"));
            DispatchMessageStateAdapter.Set("other", "x");
            // Both arguments take % wildcards, one for the item and one for the value: "j%" with
            // "%b" leaves only job/b.
            Assert.Equal(new[] { "b" }, DispatchMessageStateAdapter.Find("j%", "%b").Select(e => e.StateValue));
            // A null item pattern and an empty value pattern filter nothing, so all three rows
            // come back.
            Assert.Equal(3, DispatchMessageStateAdapter.Find(null, "").Count);
            DispatchMessageStateAdapter.Set("job", "c");
            // Set overwrites every row of the item, so both job rows now read c.
            Assert.Equal(new[] { "c", "c" }, DispatchMessageStateAdapter.Get("job"));
            // The argument is an age in days. No row is a day old yet, while -1 puts the cutoff in
            // the future and removes all three rows.
            Assert.Equal(0, DispatchMessageStateAdapter.Purge(1));
            Assert.Equal(3, DispatchMessageStateAdapter.Purge(-1));
        }

        [Fact]
        public void ScriptsKeepStateValues()
        {
            var ctx = new BaseContext();
            ctx.State.Set("count", 5);
            Assert.Equal(5, ctx.State.Get<int>("count"));
            ctx.StateSet("count", "6");
            Assert.Equal("6", ctx.State.Get("count"));
            ctx.State.Delete("count");
            // After Delete, a missing value reads as the type's default, here 0.
            Assert.Equal(0, ctx.State.Get<int>("count"));

            // StateAdd refuses a pair that already exists but accepts a second value for the same
            // item. State and the context's State* methods act on the same rows, and values come
            // back in the order they were added.
            Assert.True(ctx.State.StateAdd("lock", "worker1"));
            Assert.False(ctx.StateAdd("lock", "worker1"));
            Assert.True(ctx.StateAdd("lock", "worker2"));
            Assert.True(ctx.State.Exists("lock", "worker2") && ctx.StateExists("lock", "worker1"));
            Assert.Equal(new[] { "worker1", "worker2" }, ctx.State.StateGet("lock"));
            ctx.State.StateDelete("lock", "worker1");
            Assert.Equal(new[] { "worker2" }, ctx.StateGet("lock"));
            Assert.Equal("lock", ctx.State.StateFind("lo%", null).Single().Item);
            // Deleting with a value removes one pair; deleting without a value removes every value
            // of the item.
            ctx.StateDelete("lock", "worker2");
            ctx.StateAdd("lock", "worker3");
            ctx.StateDelete("lock");
            Assert.Empty(ctx.StateFind("lock", null));
        }

        [Fact]
        public void StateQueuesKeepOrder()
        {
            var ctx = new BaseContext();
            ctx.StateQueueAdd("q", "a");
            ctx.StateQueueAdd("q", "b");
            ctx.StateQueueAdd("q", "c");
            // Peek leaves the head in place and Dequeue removes it. Delete removes the named value
            // and returns it.
            Assert.Equal("a", ctx.StateQueuePeek("q"));
            Assert.Equal("a", ctx.StateQueueDequeue("q"));
            Assert.Equal("c", ctx.StateQueueDelete("q", "c"));
            // A fresh context still sees b, so the queue is kept in the database, not in the
            // context object.
            Assert.Equal(new[] { "b" }, new BaseContext().StateQueueAllValues("q"));
            ctx.StateQueueClearAll("q");
            Assert.Empty(ctx.StateQueueAllValues("q"));
        }

        [Fact]
        public void ScriptsCreateReadAndAcknowledgeMessages()
        {
            var ctx = new BaseContext();
            // The name is trimmed and the source defaults to DispatchInternal. The anonymous
            // arguments object is stored so that GetArguments can read TargetQueueName back.
            ctx.CreateDispatchMessage(" Ship ", "d1", new { TargetQueueName = "lane" });
            ctx.CreateDispatchMessage("Later", "d2", "erp", DateTime.UtcNow.AddHours(1));
            var ship = ctx.GetMessage(1);
            var later = ctx.GetMessage(2);
            Assert.Equal(new object[] { "Ship", "DispatchInternal", "NotProcessed", "lane" }, new object[] { ship.Name, ship.Source, ship.Status, ship.GetArguments().TargetQueueName });
            Assert.Equal(new object[] { "erp", "d2" }, new object[] { later.Source, later.Data });
            Assert.Equal(DateTime.UtcNow.AddHours(1), later.DoNotProcessUntil.Value, TimeSpan.FromMinutes(1));

            foreach (var m in new[] { ship, later })
            {
                var script = new ScriptContext(m);
                // Each message waits for acknowledgement under telegram number "T" plus its id,
                // and the status the script forces is saved as the message status.
                script.SetPendingAcknowledgement("T" + m.Id);
                m.Status = script.ForcedReturnStatus;
                DispatchMessageAdapter.Save(m);
            }
            // A plain acknowledgement gives CompleteAck, which AckManager also reports for message
            // 1. A failure with an empty reason gives FailedAck and a default error text.
            Assert.Equal("CompleteAck", ctx.AcknowledgeMessage("T1").Status);
            Assert.Equal("CompleteAck", Scripting.AckManager.State(1));
            var failed = ctx.AcknowledgeMessageWithFailure("T2", "");
            Assert.Equal(new[] { "FailedAck", "Acknowledge Message with failure with no reason supplied" }, new[] { failed.Status, failed.Errors });
        }

        [Theory]
        [InlineData("active", "NotProcessed,PendingAck")]
        [InlineData("error", "Failed,Failed,FailedAck")]
        [InlineData("cancelled", "Cancelled")]
        [InlineData("aborted", "Aborted")]
        [InlineData("today", "Aborted,Cancelled,Complete,Failed,FailedAck,NotProcessed,PendingAck")]
        [InlineData("other", "Aborted,Cancelled,Complete,Failed,Failed,FailedAck,NotProcessed,PendingAck")]
        public void FindActiveMessagesFiltersByTopic(string topic, string statuses)
        {
            AddOneOfEachStatus();
            // The Failed message from two days ago lies inside this three-day window. So "error"
            // lists Failed twice, and "other", an unknown topic, returns all eight messages.
            // "today" leaves that message out. Ordinal sorting puts Failed before FailedAck.
            var found = DispatchMessageAdapter.FindActiveMessages(topic, DateTime.UtcNow.AddDays(-3));
            Assert.Equal(statuses, string.Join(",", found.Select(m => m.Status).OrderBy(x => x, StringComparer.Ordinal)));
        }

        [Fact]
        public void SummaryCountsTheLastDayByStatus()
        {
            AddOneOfEachStatus();
            var summary = DispatchMessageAdapter.GetSummary();
            // Seven messages fall in the last day, and three of them count as errors.
            // ActiveMessages and PendingAckCount count one message each, so PendingAck is kept
            // apart from the active count.
            Assert.Equal(new long[] { 7, 3, 1, 1 }, new[] { summary.TodayMessageCount, summary.TodayErrorCount, summary.ActiveMessages, summary.PendingAckCount });
        }

        static void AddOneOfEachStatus()
        {
            foreach (var status in "NotProcessed,PendingAck,Failed,FailedAck,Cancelled,Aborted,Complete".Split(','))
                Add("M", status);
            Add("M", "Failed", created: DateTime.UtcNow.AddDays(-2));
        }

        [Theory]
        [InlineData(false, "2")]
        [InlineData(true, "2,4")]
        public void GetNewMessagesTakesDueMessagesOnly(bool includePendingAck, string ids)
        {
            var lane = "{\"TargetQueueName\":\"lane\"}";
            // Message 1 is not due for five minutes and is never taken. Message 2 is Redo and
            // overdue: it is taken, yet it keeps its Redo status.
            DispatchMessageAdapter.Save(new DispatchMessage { Name = "M", Status = "NotProcessed", DoNotProcessUntil = DateTime.UtcNow.AddMinutes(5) });
            DispatchMessageAdapter.Save(new DispatchMessage { Name = "M", Status = "Redo", DoNotProcessUntil = DateTime.UtcNow.AddSeconds(-1) });
            Add("M", "PendingAck");
            // Of the two PendingAck messages, only message 4, which names a target queue, is
            // taken, and only when includePendingAck is true.
            Add("M", "PendingAck", args: lane);
            Assert.Equal(ids, string.Join(",", DispatchMessageAdapter.GetNewMessages(includePendingAck).Select(m => m.Id)));
            Assert.Equal("Redo", DispatchMessageAdapter.Get(2).Status);
        }

        [Theory]
        [InlineData("NotProcessed", true)]
        [InlineData("PendingAck", true)]
        [InlineData("Executing", false)]
        [InlineData("Complete", false)]
        public void CancelOnlyStopsWaitingMessages(string status, bool cancelled)
        {
            var id = Add("M", status, "K");
            // Cancel by key stops only messages that are still waiting, marking them Failed. Any
            // other message keeps its status, and the call returns false.
            Assert.Equal(cancelled, DispatchMessageAdapter.Cancel("K"));
            Assert.Equal(cancelled ? "Failed" : status, DispatchMessageAdapter.Get(id).Status);
        }

        [Fact]
        public void ResetLockedAndRecoverPutMessagesBack()
        {
            var mine = Add("M", "Cancelled", args: "{\"TargetQueueName\":\"lane\"}");
            var other = Add("M", "Cancelled", args: "{\"TargetQueueName\":\"lane2\"}");
            var executing = Add("M", "Executing");
            // ResetLocked returns only the messages aimed at the named queue to NotProcessed, so
            // the lane2 message stays Cancelled. Recover(false) puts the Executing message back to
            // NotProcessed instead of aborting it.
            DispatchMessageAdapter.ResetLocked("lane");
            DispatchMessageAdapter.Recover(false);
            Assert.Equal(new[] { "NotProcessed", "Cancelled", "NotProcessed" }, DispatchMessageAdapter.Get(new[] { mine, other, executing }).Select(m => m.Status));
        }

        [Theory]
        [InlineData(false, "a,b")]
        [InlineData(true, "a,b,a")]
        public void StateQueueAddDropsDuplicatesUnlessAllowed(bool allowDuplicates, string values)
        {
            var ctx = new BaseContext();
            ctx.StateQueueAdd("q", "a");
            ctx.StateQueueAdd("q", "b");
            // Without allowDuplicates, a value already in the queue is dropped; with it, a second
            // "a" joins the tail.
            ctx.StateQueueAdd("q", "a", allowDuplicates);
            Assert.Equal(values, string.Join(",", ctx.StateQueueAllValues("q")));
        }

        [Fact]
        public void EmptyDatabaseGivesEmptyResults()
        {
            var ctx = new BaseContext();
            Assert.Empty(DispatchMessageAdapter.GetNewMessages());
            Assert.Equal(0, DispatchMessageAdapter.GetSummary().TodayMessageCount);
            Assert.Null(ctx.GetMessage(1));
            Assert.Null(ctx.AcknowledgeMessage("none"));
            Assert.False(DispatchMessageAdapter.Cancel(1) || DispatchMessageAdapter.Resend(1));
            Assert.Empty(DispatchMessageAdapter.GetPackages());
            Assert.Null(DispatchMessageTypeAdapter.Get("none"));
            Assert.Empty(DispatchMessageTypeAdapter.GetRunningScripts());
            // Missing state and empty queues read as "" (0 for int) instead of null or an
            // exception.
            Assert.Equal(new object[] { "", 0, "", "" }, new object[] { ctx.State.Get("none"), ctx.State.Get<int>("none"), ctx.StateQueuePeek("q"), ctx.StateQueueDequeue("q") });
            Assert.Empty(ctx.StateGet("none"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void BlankTelegramNumbersAreRefused(string telegramNo)
        {
            var ctx = new BaseContext();
            // Both acknowledgement calls refuse a null or empty telegram number with
            // ApplicationException, whereas an unknown number just gives null.
            Assert.Throws<ApplicationException>(() => ctx.AcknowledgeMessage(telegramNo));
            Assert.Throws<ApplicationException>(() => ctx.AcknowledgeMessageWithFailure(telegramNo, "x"));
        }
    }
}
