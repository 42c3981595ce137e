using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Describes a serializable concurrent queue.
/// </summary>
/// <typeparam name="TValue">The type.</typeparam>
/// <seealso cref="System.Collections.Concurrent.ConcurrentQueue{TValue}" />
[Serializable]
public class SConcurrentQueue<TValue> : ConcurrentQueue<TValue>
{
    /// <summary>
    /// The object lock.
    /// </summary>
    private object _lock = new object();

	/// <summary>
	/// Initializes a new instance of the <see cref="SConcurrentQueue{TValue}"/> class.
	/// </summary>
#pragma warning disable CS1573 // Parameter has no matching param tag in the XML comment (but other parameters do)
	public SConcurrentQueue() : base() { }
#pragma warning restore CS1573

	/// <summary>
	/// Initializes a new instance of the <see cref="SConcurrentQueue{TValue}"/> class.
	/// </summary>
	/// <param name="collection">The collection.</param>
	public SConcurrentQueue(IEnumerable<TValue> collection) : base(collection) { }

    /// <summary>
    /// Clears this list.
    /// </summary>
    public void Clear()
    {
        // Takes no lock and dequeues until empty, so items enqueued during the drain may also be
        // removed.
        while (TryDequeue(out TValue _))
        {

        }
    }

    /// <summary>
    /// Adds an item to the end of this queue.
    /// </summary>
    /// <param name="item">The item.</param>
    public new void Enqueue(TValue item)
    {
        // The lock only orders Enqueue against Remove. Base TryDequeue calls do not take it.
        lock (_lock) base.Enqueue(item);
    }

    /// <summary>
    /// Removes an item at the specified position.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <exception cref="System.IndexOutOfRangeException">The positions must exist in the bag.</exception>
    public void Remove(int position)
    {
        lock (_lock)
        {
            // The position is zero-based from the head. For queue a,b,c, Remove(1) leaves a,c.
            var list = new List<TValue>(this);
            // The bounds check runs before Clear, so a bad position leaves the queue untouched.
            if (position < 0 || position >= list.Count)
                throw new IndexOutOfRangeException();

            Clear();
            list.RemoveAt(position);
            // Re-enqueueing keeps the original order. Enqueue's nested lock on the same object
            // does not deadlock because Monitor locks are reentrant.
            foreach (var item in list) Enqueue(item);
        }
    }

    /// <summary>
    /// Gets an item at the specified position.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <returns>The item at that position.</returns>
    /// <exception cref="System.IndexOutOfRangeException">The position must exist in the bag.</exception>
    public TValue Get(int position)
    {
        // Get takes no lock and copies the whole queue, O(n) per call. For queue a,b,c, Get(1)
        // returns b.
        List<TValue> list = new List<TValue>(this);
        if (position < 0 || position >= list.Count)
            throw new IndexOutOfRangeException();

        return list[position];
    }
}
