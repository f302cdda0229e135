/*
 * A key/value store Unity can serialize. Two parallel lists hold the pairs, and InitRuntime builds
 * a Dictionary from them, keeping the first value for a repeated key. The indexer, Add and Remove
 * update both the dictionary and the lists, and they need InitRuntime called first. Before that,
 * TryGetValue returns false and Count falls back to the list length.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SerializableDictionary<TKey, TValue>
{
    [SerializeField] private List<TKey> keys = new List<TKey>();
    [SerializeField] private List<TValue> values = new List<TValue>();

    private Dictionary<TKey, TValue> runtimeDict;

    public void InitRuntime()
    {
        runtimeDict = new Dictionary<TKey, TValue>();
        for (int i = 0; i < keys.Count; i++)
        {
            if (!runtimeDict.ContainsKey(keys[i]))
            {
                runtimeDict.Add(keys[i], values[i]);
            }
        }
    }

    public TValue this[TKey key]
    {
        get => runtimeDict[key];
        set
        {
            runtimeDict[key] = value;
            // The serialized lists follow, so the change survives a save or reload.
            var index = keys.IndexOf(key);
            if (index >= 0) values[index] = value;
            else { keys.Add(key); values.Add(value); }
        }
    }

    public void Add(TKey key, TValue value)
    {
        // Dictionary.Add throws on a duplicate key before the lists change, so the lists and the
        // dictionary stay in step.
        runtimeDict.Add(key, value);
        keys.Add(key);
        values.Add(value);
    }

    public bool Remove(TKey key)
    {
        if (runtimeDict.Remove(key))
        {
            var index = keys.IndexOf(key);
            if (index >= 0)
            {
                keys.RemoveAt(index);
                values.RemoveAt(index);
            }
            return true;
        }
        return false;
    }
    public bool TryGetValue(TKey key, out TValue value)
    {
        if (runtimeDict != null && runtimeDict.TryGetValue(key, out value))
        {
            return true;
        }
        value = default;
        return false;
    }
    public int Count => runtimeDict?.Count ?? keys.Count;
}
