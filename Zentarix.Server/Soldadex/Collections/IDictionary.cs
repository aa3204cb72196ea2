/*
 * Declares collection contracts of its own in Soldadex.Collections. These are a read-only
 * collection, a minimal enumerator and a dictionary whose Add and Remove return bool and whose
 * Retrieve returns a bool plus an out value; inside this namespace their names hide the System
 * ones.
 */
using System;
using System.Collections.Generic;

namespace Soldadex.Collections {
  public interface IReadOnlyCollection<T> {
    int Count { get; }
    bool Contains(T Item);
    void CopyTo(T[] Array, int Index);
  }

  public interface IEnumerator<T> {
    bool MoveNext();  
    T Current { get; }
  }

  public interface IDictionary<K,V> : IReadOnlyCollection<KeyValuePair<K, V>> {

    bool Add(K Key, V Value);
    V this[K Key] { get; set; }
    bool Retrieve(K Key, out V Value);  

    IReadOnlyCollection<K> Keys { get; }
    IReadOnlyCollection<V> Values { get; }
    bool Remove(K Key);
    void Clear();
  }
}
