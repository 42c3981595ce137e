/*
 * Wraps an integer clamped between zero and a maximum, guarded by a private lock so reads and
 * writes from several threads take turns. Set can spread a change over a real-time duration in
 * steps of 100 milliseconds. Stat descriptions are a separate static table loaded from and
 * exported to JSON.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

[JsonObject(MemberSerialization.OptIn)]
public class Stat
{
    [JsonProperty]
    private int _value;

    [JsonProperty]
    private int _maxValue;
    private object _lock;

    public static SConcurrentDictionary<string, string> Descriptions { get; private set; }

    public int MaxValue
    {
        get { lock (_lock) { return _maxValue; } }
        set
        {
            lock (_lock)
            {
                _maxValue = value;
                _value = Math.Min(_value, _maxValue);
            }
        }
    }

    public static void ExportStats()
    {
        string path = System.IO.Path.Combine(UGame.DataPath, "Resources/Static", "Stats.txt");
        File.WriteAllText(path, JsonConvert.SerializeObject(Descriptions));
    }

    public static void ImportStats()
    {
        TextAsset text = (TextAsset)Resources.Load("Static/Stats");
        Descriptions = JsonConvert.DeserializeObject<SConcurrentDictionary<string, string>>(text.text);
    }

    public Stat(int value, int maxValue=int.MaxValue)
    {
        _value = value;
        _maxValue = maxValue;
        InitProperties();
    }

    [JsonConstructor]
    Stat()
    {
        InitProperties();
    }

    private void InitProperties()
    {
        // The lock object is not serialized, so both constructors must create it here.
        _lock = new object();
    }

    public int Get()
    {
        lock (_lock) {  return _value; }
    }

    // Returns amount actually set
    public int Set(int amount, bool partial, bool relative, int realTime)
    {
        lock (_lock) 
        {
            int delta = relative ? amount : amount - _value;
            int target = _value + delta;
            // Example: with value 80, max 100 and a relative amount of 30, target is 110 and
            // cutoff is 100; a non-partial set returns 0 and leaves the value unchanged, while a
            // partial one shrinks delta to 20.
            int cutoff = Math.Min(_maxValue, Math.Max(0, target));
            if (!partial && target != cutoff)
            {                
                return 0;
            }
            else
            {
                delta += cutoff - target;
                for (int i = 0; i < realTime; i += 100)
                {
                    _value += (int)(delta * (100d/realTime));
                    // Monitor.Wait releases the lock between steps, so Get can see intermediate
                    // values; the final assignment to cutoff removes any rounding left by the
                    // integer steps.
                    Monitor.Wait(_lock, 100);
                }
                _value = cutoff;
                return delta;
            }
        }
    }
}
