/*
 * Switches off test parallelization for the whole assembly, which the fixtures need because they
 * change the working directory and an environment variable. The tests check that the queue stays
 * consistent after each operation, returns duplicates and all items in ascending order, and throws
 * when dequeued while empty.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoginQueryTicketPrinting.Tests
{
    public class PriorityQueueTests
    {
        [Fact]
        public void DequeueGivesSmallestFirstWhateverTheInsertOrder()
        {
            var queue = new PriorityQueue<int>();
            // Includes a duplicate 3 and a 0 that arrives late, so the smallest item must rise
            // past earlier ones.
            var input = new[] { 7, 3, 9, 1, 5, 3, 8, 0, 6 };
            foreach (int item in input)
            {
                queue.Enqueue(item);
                Assert.True(queue.IsConsistent());
            }
            Assert.Equal(0, queue.Peek());

            var output = new List<int>();
            while (queue.Count() > 0)
            {
                output.Add(queue.Dequeue());
                Assert.True(queue.IsConsistent());
            }
            Array.Sort(input);
            Assert.Equal(input, output);
        }

        [Fact]
        public void DequeueOnEmptyQueueThrows()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new PriorityQueue<int>().Dequeue());
        }
    }
}
