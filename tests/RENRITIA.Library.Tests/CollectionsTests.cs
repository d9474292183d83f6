/*
 * Writes to the threaded list, dictionary and queue from 1000 parallel iterations, then checks
 * that no write was lost. It also checks that typed enumeration, removal and dequeue still work.
 * Enumerating the dictionary inside the loop checks that reading while others write does not
 * throw.
 */
using System.Linq;
using System.Threading.Tasks;
using RENRITIA.Library.Collections.Threaded;
using Xunit;

namespace RENRITIA.Library.Tests
{
    public class CollectionsTests
    {
        [Fact]
        public void ThreadedCollectionsKeepEveryWriteAndEnumerateTyped()
        {
            var list = new TList<string>();
            var dictionary = new TDictionary<long, string>();
            var queue = new TQueue<int>();
            Parallel.For(0, 1000, i =>
            {
                list.Add("item" + i);
                dictionary[i] = "v" + i;
                queue.Enqueue(i);
                foreach (var pair in dictionary) { }
            });

            foreach (var item in list)
                Assert.StartsWith("item", item);
            Assert.Equal(1000, list.Count);
            // The read-only view is expected to be a snapshot: adding "late" afterwards leaves its
            // count at 1000.
            var view = list.AsReadOnly();
            list.Add("late");
            Assert.Equal(1000, view.Count);
            Assert.Equal(1000, dictionary.Count);
            Assert.True(dictionary.Remove(5) && !dictionary.ContainsKey(5));
            Assert.Equal(999, dictionary.Keys.Count);
            int first;
            Assert.True(queue.TryDequeue(out first));
            Assert.Equal(999, queue.Count());
        }
    }
}
