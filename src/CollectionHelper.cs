/*
 * Array helpers built on delegates: in-place selection sorts, first-match and all-match searches,
 * projection, distinct random integers and sub-array copies. It also has a reflection helper that
 * nulls an event's backing field and a hex-to-bytes converter. Each array method reads
 * array.Length, so a null array throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class CollectionHelper {
    public delegate bool FindHandler<T>(T item);

    public delegate TKey SelectHandler<TSource, TKey>(TSource source);

    /// <summary>
    /// Ascending selection sort in place: each position gets the smallest remaining key swapped in,
    /// with handler called twice per comparison, and equal keys may change order. For keys 3,1,2
    /// the first pass gives 1,3,2 and the second gives 1,2,3.
    /// </summary>
    public static void OrderBy<T, TKey>(T[] array, SelectHandler<T, TKey> handler) where TKey : IComparable {
        int minIndx = -1;
        for (int i = 0; i < array.Length - 1; i++) {
            minIndx = i;
            for (int j = i + 1; j < array.Length; j++) {
                if (handler(array[minIndx]).CompareTo(handler(array[j])) > 0) {
                    minIndx = j;
                }
            }

            if (minIndx > i) {
                var temp = array[i];
                array[i] = array[minIndx];
                array[minIndx] = temp;
            }
        }
    }

    /// <summary>
    /// Same pass with the comparison reversed, so minIndx tracks the largest remaining key.
    /// </summary>
    public static void OrderByDescending<T, TKey>(T[] array, SelectHandler<T, TKey> handler) where TKey : IComparable {
        int minIndx = -1;
        for (int i = 0; i < array.Length - 1; i++) {
            minIndx = i;
            for (int j = i + 1; j < array.Length; j++) {
                if (handler(array[minIndx]).CompareTo(handler(array[j])) < 0) {
                    minIndx = j;
                }
            }

            if (minIndx > i) {
                var temp = array[i];
                array[i] = array[minIndx];
                array[minIndx] = temp;
            }
        }
    }

    public static T Find<T>(T[] array, FindHandler<T> handler) {
        for (int i = 0; i < array.Length; i++) {
            if (handler(array[i])) {
                return array[i];
            }
        }

        return default(T);
    }

    public static T[] FindAll<T>(T[] array, FindHandler<T> handler) {
        List<T> list = new List<T>();
        for (int i = 0; i < array.Length; i++) {
            if (handler(array[i])) {
                list.Add(array[i]);
            }
        }

        // No matches yields null rather than an empty array, so callers must check for null.
        return list.Count <= 0 ? null : list.ToArray();
    }

    public static TKey[] Select<T, TKey>(T[] array, SelectHandler<T, TKey> handler) {
        TKey[] outs = new TKey[array.Length];
        for (int i = 0; i < array.Length; i++) {
            outs[i] = handler(array[i]);
        }

        return outs;
    }

    /// <summary>
    /// Returns many distinct integers from minNum to maxNum inclusive, retrying a duplicate draw by
    /// stepping i back. For 1..5 there are five candidates, so many 3 passes the check and many 6
    /// throws.
    /// </summary>
    public static int[] GetRandomArray(int minNum, int maxNum, int many) {
        if (many > maxNum - minNum + 1) {
            throw new Exception("要取的个数:many 大于可取个数");
        }

        int i;
        int[] outIndexs = new int[many];
        System.Random ro = new System.Random();
        for (i = 0; i < many; i++) {
            int n = ro.Next(minNum, maxNum + 1);
            int repeatCount = 0;
            for (int j = 0; j < i; j++) {
                if (outIndexs[j] == n) {
                    repeatCount++;
                }
            }

            if (repeatCount == 0) {
                outIndexs[i] = n;
            } else {
                i--;
            }
        }

        return outIndexs;
    }

    /// <summary>
    /// A length of -1 means the rest of the array: for five elements and start 2, three are copied.
    /// </summary>
    public static T[] GetRange<T>(this T[] org, int start, int length = -1) {
        if (length == -1) {
            length = org.Length - start;
        }

        T[] re = new T[length];
        Array.Copy(org, start, re, 0, length);
        return re;
    }

    //反射清空事件里的所有订阅
    public static void ClearEventInvocations<T>(T obj, string eventName) {
        FieldInfo field = null;
        BindingFlags bFlag = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // Walks from T up through its base types, using the static type rather than obj's runtime
        // type. A field-like event keeps its delegate in a non-public field of the same name, and
        // the second lookup takes a field named EVENT_ plus the upper-case name, whatever its
        // type.
        for (Type objType = typeof(T); objType != null; objType = objType.BaseType) {
            field = objType.GetField(eventName, bFlag);
            if (field != null &&
                (field.FieldType == typeof(MulticastDelegate) ||
                 field.FieldType.IsSubclassOf(typeof(MulticastDelegate))))
                break;
            field = objType.GetField("EVENT_" + eventName.ToUpper(), bFlag);
            if (field != null) {
                break;
            }
        }

        // With no field found obj is left unchanged; otherwise the field is set to null, dropping
        // every subscriber.
        if (field != null) {
            Debug.Log(field.DeclaringType);
            field.SetValue(obj, null);
        }
    }

    /// <summary>
    /// Reads two hex digits per byte, so "0AFF" gives 0x0A and 0xFF; an odd length makes the last
    /// Substring run past the end and throw.
    /// </summary>
    public static byte[] HexToBytes(this string hex) {
        return Enumerable.Range(0, hex.Length).Where(x => 0 == x % 2)
            .Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
    }
}
