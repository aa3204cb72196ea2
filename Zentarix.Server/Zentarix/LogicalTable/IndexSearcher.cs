using System.Collections.Generic;
using System.Globalization;
using Zentarix.BPlusTree;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Holds the index trees currently open in one database, keyed by their storage entry name
    /// (the name before the ".idx"/".idd" extension). Every member takes a lock, because the
    /// sessions of a database share one instance.
    /// </summary>
    internal class IndexSearcher
    {
        private readonly Dictionary<string, ITree> trees = new Dictionary<string, ITree>();

        /// <summary>
        /// Builds the entry name of the index on a field: type name, field name and field
        /// position, joined by dots.
        /// </summary>
        /// <param name="typeName">Full name of the type that owns the field</param>
        /// <param name="fieldName">Name of the indexed field</param>
        /// <param name="fieldPosition">Position (FieldOrder) of the field in the type</param>
        public static string GetEntryName(string typeName, string fieldName, int fieldPosition)
        {
            return typeName + "." + fieldName + "." + fieldPosition.ToString(CultureInfo.InvariantCulture);
        }

        public void Add(string entryName, ITree tree)
        {
            lock (trees)
            {
                trees.Add(entryName, tree);
            }
        }

        public bool TryGetValue(string entryName, out ITree tree)
        {
            lock (trees)
            {
                return trees.TryGetValue(entryName, out tree);
            }
        }

        public bool Remove(string entryName)
        {
            lock (trees)
            {
                return trees.Remove(entryName);
            }
        }

        /// <summary>
        /// A copy of the open trees, so it can be enumerated while indexes open or close.
        /// </summary>
        public ICollection<ITree> Values
        {
            get
            {
                lock (trees)
                {
                    return new List<ITree>(trees.Values);
                }
            }
        }

        /// <summary>
        /// The open index on a field, found through the type the field belongs to (its Parent);
        /// null when that index is not open.
        /// </summary>
        public ITree this[FieldMetatable field]
        {
            get
            {
                ITree tree;
                TryGetValue(GetEntryName(field.Parent.TypeName, field.FieldName, field.FieldOrder), out tree);
                return tree;
            }
        }
    }
}
