/*
 * Checks the game's concurrent collections and Rect through their public behaviour: dictionary Add
 * replacing a key, bag de-duplication and removal, queue access by position, and Remove running
 * while another thread keeps adding. The threaded test passes only if Remove never drops or
 * reorders items appended while it runs.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

public class CollectionTests
{
    [Fact]
    public void DictionaryAddOverwritesAndDefaults()
    {
        // Adding a key that already exists replaces its value instead of throwing, so "a" ends at
        // 2; a missing key yields the given fallback.
        var dict = new SConcurrentDictionary<string, int>();
        dict.Add("a", 1);
        dict.Add("a", 2);
        Assert.Equal(2, dict["a"]);
        Assert.Equal(9, dict.GetValueOrDefault("b", 9));
    }

    [Fact]
    public void BagAddsUniqueAndRemovesEveryCopy()
    {
        // Starting from 1,2,2,3: AddUnique(3) does nothing because 3 is present, AddUnique(4)
        // adds, and Remove(2) drops both copies, leaving 1,3,4 once sorted.
        var bag = new SConcurrentBag<int>(new[] { 1, 2, 2, 3 });
        bag.AddUnique(3);
        bag.AddUnique(4);
        bag.Remove(2);
        Assert.Equal(new[] { 1, 3, 4 }, bag.OrderBy(x => x).ToArray());
        bag.Clear();
        Assert.True(bag.IsEmpty);
    }

    [Fact]
    public void QueueGetsAndRemovesByPosition()
    {
        var queue = new SConcurrentQueue<string>(new[] { "a", "b", "c" });
        // Positions are zero-based, removing index 1 keeps the rest in order, and an index past
        // the end throws rather than returning a default.
        Assert.Equal("b", queue.Get(1));
        queue.Remove(1);
        Assert.Equal(new[] { "a", "c" }, queue.ToArray());
        Assert.Throws<IndexOutOfRangeException>(() => queue.Get(5));
    }

    // Remove runs on one thread while another adds, a burst at a time: nothing added is lost or reordered.
    [Fact]
    public void RemoveKeepsItemsAddedMeanwhile()
    {
        // Both collections start with 100 placeholders of -1 so the removing loop has work; the x
        // >= 0 filters below ignore any placeholders left.
        var bag = new SConcurrentBag<int>(Enumerable.Repeat(-1, 100));
        var queue = new SConcurrentQueue<int>(Enumerable.Repeat(-1, 100));
        var adder = new Thread(() =>
        {
            for (int i = 0; i < 2000; i++)
            {
                bag.Add(i);
                queue.Enqueue(i);
                // Sleeping every 20 items splits the adds into bursts so the removals interleave
                // with them.
                if (i % 20 == 0) Thread.Sleep(1);
            }
        });
        adder.Start();
        // Bag Remove(-2) matches nothing; queue Remove(0) drops one leading -1 per round, and 99
        // rounds of 100 placeholders always leave one in front, so no added item is ever removed.
        for (int r = 0; r < 99 && adder.IsAlive; r++)
        {
            bag.Remove(-2);
            queue.Remove(0);
        }
        adder.Join();
        // The bag's order isn't asserted, so it is sorted first; the queue must keep enqueue order
        // exactly.
        Assert.Equal(Enumerable.Range(0, 2000), bag.Where(x => x >= 0).OrderBy(x => x));
        Assert.Equal(Enumerable.Range(0, 2000), queue.Where(x => x >= 0));
    }

    [Fact]
    public void RectOverlapAndCopy()
    {
        var rect = new Rect(2, 2, 3, 3);
        Assert.True(rect.Overlaps(new Rect(4, 4, 1, 1)));
        // The first rectangle covers columns 2 to 4, so one starting at column 5 only touches its
        // edge and does not count as overlapping; Copy changes only the named field.
        Assert.False(rect.Overlaps(new Rect(5, 2, 1, 1)));
        Assert.Equal(new Rect(2, 9, 3, 3), rect.Copy(y: 9));
    }
}
