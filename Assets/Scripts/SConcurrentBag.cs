using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

/// <summary>
/// Describes a serializable ConcurrentBag. Supports thread-safe LINQ.
/// </summary>
/// <typeparam name="TValue">The type.</typeparam>
/// <seealso cref="System.Collections.Concurrent.ConcurrentBag{TValue}" />
[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute", Justification = "<Pending>")]
[Serializable]
public class SConcurrentBag<TValue> : ConcurrentBag<TValue>
{
    /// <summary>
    /// The object lock.
    /// </summary>
    private object _lock;

	/// <summary>
	/// Initializes a new instance of the <see cref="SConcurrentBag{TValue}"/> class.
	/// </summary>
	[SuppressMessage("ReSharper", "NotResolvedInText", Justification = "<Pending>")]
	public SConcurrentBag()
	{
		// Every constructor must create the lock, or Add and Remove throw on a null lock.
		_lock = new object();
	}

    /// <summary>
    /// Initializes a new instance of the <see cref="SConcurrentBag{TValue}"/> class.
    /// </summary>
    /// <param name="collection">The collection to copy.</param>
    /// <exception cref="System.ArgumentNullException">Collection cannot be null</exception>
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute", Justification = "<Pending>")]
    [SuppressMessage("ReSharper", "NotResolvedInText", Justification = "<Pending>")]
    public SConcurrentBag(IEnumerable<TValue> collection) : base(collection)
    {
        _lock = new object();
    }

    /// <summary>
    /// Adds a value to this bag if it does not already exist. If it does, this does nothing.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AddUnique(TValue value)
    {
        lock (_lock)
        {
            // Contains enumerates a snapshot. The lock keeps this check-and-add atomic only
            // against other methods of this class that take _lock.
            if (!this.Contains(value)) Add(value);
        }
    }

    /// <summary>
    /// Adds a value to this bag.
    /// </summary>
    /// <param name="value">The value.</param>
    public new void Add(TValue value)
    {
        // Because `new` hides the base Add, calls made through a ConcurrentBag reference skip this
        // lock.
        lock (_lock) base.Add(value);
    }

    /// <summary>
    /// Removes a value from this bag.
    /// </summary>
    /// <param name="value">The value.</param>
    public new void Remove(TValue value)
    {
        lock (_lock)
        {
            // Removes every element equal to value, not just one, by draining the bag and
            // re-adding the rest. This costs O(n) per call.
            var objects = new List<TValue>(this);
            Clear();

            foreach (var v in objects)
            {
                // object.Equals is used, so a null value removes all null entries.
                if (!Equals(v, value)) base.Add(v);
            }
        }
    }

    /// <summary>
    /// Clears all values from this bag.
    /// </summary>
    public new void Clear()
    {
        // Takes no lock. It drains with TryTake until IsEmpty, so items added concurrently may
        // also be removed.
        while (!IsEmpty)
        {
            TValue item;
            TryTake(out item);
        }
    }

    /// <summary>
    /// Copies a collection into this bag.
    /// </summary>
    /// <param name="collection">The collection.</param>
    public void CopyInto(IEnumerable<TValue> collection)
    {
        // Each value is locked and added on its own, so other threads can see a partly copied
        // collection.
        foreach (TValue value in collection) Add(value);
    }
}
