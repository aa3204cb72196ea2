/*
 * Defines an abstract exception base derived from ZentarixInternalException, with four concrete
 * subclasses beneath it. Every class just forwards the standard four constructors to its parent.
 * Handlers can therefore catch one subclass specifically, or catch all of them through the base.
 */
using System;
using System.Runtime.Serialization;

namespace Zentarix.LogicalTable.BPlusTree
{
    /// <summary>
    /// Abstract, so it is never thrown itself; one catch clause on it matches every subclass.
    /// </summary>
    [Serializable]
    abstract class BPlusTreeException : Zentarix.Common.ZentarixInternalException
    {
        public BPlusTreeException() : base() { }
        public BPlusTreeException(string message) : base(message) { }
        public BPlusTreeException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The runtime uses this constructor to rebuild a [Serializable] exception, so each
        /// subclass repeats it and passes it up.
        /// </summary>
        public BPlusTreeException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }    
    /// <summary>
    /// Subclasses add no fields or behaviour; only the type tells them apart.
    /// </summary>
    [Serializable]
    class TreeDamagedException : BPlusTreeException
    {
        public TreeDamagedException() : base() { }
        public TreeDamagedException(string message) : base(message) { }
        public TreeDamagedException(string message, Exception inner) : base(message, inner) { }
        public TreeDamagedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
    [Serializable]
    class SearchNullResult : BPlusTreeException
    {
        public SearchNullResult() : base() { }
        public SearchNullResult(string message) : base(message) { }
        public SearchNullResult(string message, Exception inner) : base(message, inner) { }
        public SearchNullResult(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
    [Serializable]
    class LoadObjectException : BPlusTreeException
    {
        public LoadObjectException() : base() { }
        public LoadObjectException(string message) : base(message) { }
        public LoadObjectException(string message, Exception inner) : base(message, inner) { }
        public LoadObjectException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
    /// <summary>
    /// Each constructor here maps one-to-one onto the base constructor with the same parameters.
    /// </summary>
    [Serializable]
    class WrongZentarixLoader : BPlusTreeException
    {
        public WrongZentarixLoader() : base() { }
        public WrongZentarixLoader(string message) : base(message) { }
        public WrongZentarixLoader(string message, Exception inner) : base(message, inner) { }
        public WrongZentarixLoader(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
