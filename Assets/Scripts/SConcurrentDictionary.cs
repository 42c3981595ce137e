using System;
using System.Collections.Concurrent;

/// <summary>
/// Describes a serializable ConcurrentDictionary.
/// </summary>
/// <typeparam name="TKey">The key type.</typeparam>
/// <typeparam name="TValue">The value type.</typeparam>
/// <seealso cref="System.Collections.Concurrent.ConcurrentDictionary{TKey,TValue}" />
[Serializable]
public class SConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SConcurrentDictionary{TKey, TValue}"/> class.
	/// </summary>
	public SConcurrentDictionary() : base() { }

	/// <summary>
	/// Adds the specified value.
	/// </summary>
	/// <param name="key">The key.</param>
	/// <param name="value">The value.</param>
	public new void Add(TKey key, TValue value)
    {
        // The indexer stores the value under a duplicate key by overwriting the existing entry, so
        // this Add never fails on one.
        this[key] = value;
    }

    /// <summary>
    /// Gets the value for an key, or a default value if that value is not present in this collection.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The value for the key, or the default.</returns>
    public TValue GetValueOrDefault(TKey key, TValue defaultValue)
    {
        TValue value;
        // The default is returned only for an absent key; a key stored with a null or default
        // value returns that stored value.
        return TryGetValue(key, out value) ? value : defaultValue;
    }
}
