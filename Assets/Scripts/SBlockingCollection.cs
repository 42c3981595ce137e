using System;
using System.Collections.Concurrent;

/// <summary>
/// Describes a serializable blocking collection.
/// </summary>
/// <typeparam name="TValue"></typeparam>
/// <seealso cref="System.Collections.Concurrent.BlockingCollection{TValue}" />
[Serializable]
public class SBlockingCollection<TValue> : BlockingCollection<TValue>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SBlockingCollection{TValue}"/> class.
	/// </summary>
#pragma warning disable CS1573 // Parameter has no matching param tag in the XML comment (but other parameters do)
	public SBlockingCollection() : base() { }
#pragma warning restore CS1573

	/// <summary>
	/// Initializes a new instance of the <see cref="SBlockingCollection{TValue}"/> class.
	/// </summary>
	/// <param name="collection">The collection.</param>
	/// <param name="size">The size.</param>
	public SBlockingCollection(IProducerConsumerCollection<TValue> collection, int size) : base(collection, size) { }
}
