using System;
using System.Collections.Generic;

namespace Soldadex.Collections {
  /// <summary>
  /// One entry of a TreeDictionary, as its enumeration yields it.
  /// </summary>
  public struct KeyValuePair<K, V> {
    private readonly K key;
    private readonly V value;

    public KeyValuePair(K Key, V Value) {
      key = Key;
      value = Value;
    }

    public K Key { get { return key; } }
    public V Value { get { return value; } }
  }

  /// <summary>
  /// Dictionary kept sorted by key. Keys, Values and the enumeration walk the entries in
  /// ascending key order, over a copy taken when they are asked for, so the dictionary may be
  /// changed while they are walked (the page cache removes flushed pages while it enumerates).
  /// </summary>
  public class TreeDictionary<K, V> : IDictionary<K, V> {
    private readonly SortedDictionary<K, V> Tree = new SortedDictionary<K, V>();

    /// <summary>
    /// Ordered copy of keys or values.
    /// </summary>
    public sealed class Snapshot<T> : IReadOnlyCollection<T> {
      private readonly T[] Items;

      internal Snapshot(ICollection<T> items) {
        Items = new T[items.Count];
        items.CopyTo(Items, 0);
      }

      public int Count { get { return Items.Length; } }

      public bool Contains(T Item) {
        return Array.IndexOf(Items, Item) >= 0;
      }

      public void CopyTo(T[] Array, int Index) {
        Items.CopyTo(Array, Index);
      }

      public System.Collections.Generic.IEnumerator<T> GetEnumerator() {
        return ((System.Collections.Generic.IEnumerable<T>)Items).GetEnumerator();
      }
    }

    public int Count { get { return Tree.Count; } }

    /// <summary>
    /// Returns false, and keeps the present value, when the key is already there.
    /// </summary>
    public bool Add(K Key, V Value) {
      if (Tree.ContainsKey(Key))
        return false;
      Tree.Add(Key, Value);
      return true;
    }

    /// <summary>
    /// Getting a missing key throws KeyNotFoundException; setting adds or replaces.
    /// </summary>
    public V this[K Key] {
      get {
        V Value;
        if (!Tree.TryGetValue(Key, out Value))
          throw new KeyNotFoundException();
        return Value;
      }
      set { Tree[Key] = value; }
    }

    public bool Retrieve(K Key, out V Value) {
      return Tree.TryGetValue(Key, out Value);
    }

    public bool ContainsKey(K Key) {
      return Tree.ContainsKey(Key);
    }

    public Snapshot<K> Keys { get { return new Snapshot<K>(Tree.Keys); } }

    public Snapshot<V> Values { get { return new Snapshot<V>(Tree.Values); } }

    IReadOnlyCollection<K> IDictionary<K, V>.Keys { get { return Keys; } }

    IReadOnlyCollection<V> IDictionary<K, V>.Values { get { return Values; } }

    public bool Remove(K Key) {
      return Tree.Remove(Key);
    }

    public void Clear() {
      Tree.Clear();
    }

    public bool Contains(KeyValuePair<K, V> Item) {
      V Value;
      return Tree.TryGetValue(Item.Key, out Value) && EqualityComparer<V>.Default.Equals(Value, Item.Value);
    }

    public void CopyTo(KeyValuePair<K, V>[] Array, int Index) {
      foreach (System.Collections.Generic.KeyValuePair<K, V> pair in Tree)
        Array[Index++] = new KeyValuePair<K, V>(pair.Key, pair.Value);
    }

    public System.Collections.Generic.IEnumerator<KeyValuePair<K, V>> GetEnumerator() {
      KeyValuePair<K, V>[] pairs = new KeyValuePair<K, V>[Tree.Count];
      CopyTo(pairs, 0);
      return ((System.Collections.Generic.IEnumerable<KeyValuePair<K, V>>)pairs).GetEnumerator();
    }
  }
}
