/*
 * Lookup and update helpers for Hashtable and Dictionary that return a default or a flag instead
 * of throwing on a missing key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public static class DictionaryExtension {
    /// <summary>
    /// Returns default when the key is missing or the stored value cannot be cast to Tvalue, such
    /// as a boxed int read as long.
    /// </summary>
    public static Tvalue TryGet<Tvalue>(this Hashtable dic, object key) {
        if (dic.ContainsKey(key)) {
            try {
                return (Tvalue) dic[key];
            } catch (Exception) {
            }
        }

        return default(Tvalue);
    }

    public static object TryGet(this Hashtable dic, object key) {
        if (dic.ContainsKey(key)) {
            try {
                return dic[key];
            } catch (Exception) {
            }
        }

        return null;
    }

    public static Tvalue TryGet<Tkey,Tvalue>(this Dictionary<Tkey,Tvalue> dict,Tkey key)
    {
        dict.TryGetValue(key, out var value);
        return value;
    }
    public static void AddValue<Tkey,Tvalue>(this Dictionary<Tkey,Tvalue> dict,Tkey key,Tvalue value)
    {
        // Locks on the dictionary itself, so it excludes only other code that locks the same
        // instance.
        lock (dict)
        {
            if (dict.ContainsKey(key))
            {
                dict[key] = value;
                return;
            }
            dict.Add(key, value);
        }
    }

    /// <summary>
    /// Get or create: a missing key gets a new Tvalue stored and returned, while a null key returns
    /// null and stores nothing.
    /// </summary>
    public static Tvalue GetObject<Tkey, Tvalue>(this Dictionary<Tkey, Tvalue> dic, Tkey key) where Tvalue : class, new()
    {
        if (key == null) return null;
        if (!dic.TryGetValue(key, out Tvalue value))
        {
            value = new Tvalue();
            dic.Add(key, value);
        }
        return value;
    }
    
    /// <summary>
    /// 安全的移除值
    /// </summary>
    /// <param name="dic"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public static bool TryRemove<Tkey, Tvalue>(this Dictionary<Tkey, Tvalue> dic, Tkey key)
    {
        // True only if the key was present and has now been removed.
        if (dic.ContainsKey(key))
        {
            dic.Remove(key);
            return true;
        }
        return false;
    }
    /// <summary>
    /// 安全的移除值
    /// </summary>
    /// <param name="dic"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public static bool TryRemove(this Hashtable dic, object key)
    {
        if (dic.ContainsKey(key))
        {
            dic.Remove(key);
            return true;
        }
        return false;
    }
}
