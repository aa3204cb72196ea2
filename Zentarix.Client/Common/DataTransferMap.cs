using Zentarix.Client;
using System;
using System.Collections.Generic;
using Zentarix.Common.LogicalTable;

namespace Zentarix.Common
{
    /// <summary>
    /// Class DataTransferRule.
    /// </summary>
    [Serializable]
    internal class DataTransferRule
    {
        /// <summary>
        /// Name of the original field.
        /// </summary>
        public string OriginalFieldName;
        /// <summary>
        /// Name of the destination field.
        /// </summary>
        public string DestinationFieldName;
        /// <summary>
        /// Position of the original field.
        /// </summary>
        public int OriginalFieldPosition;
        /// <summary>
        /// Position of the destination field.
        /// </summary>
        public int DestinationFieldPosition;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTransferRule"/> class.
        /// </summary>
        /// <param name="originalFieldName">Name of the original field.</param>
        /// <param name="originalFieldPosition">The original field position.</param>
        /// <param name="destinationFieldName">Name of the destination field.</param>
        /// <param name="destinationFieldPosition">The destination field position.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public DataTransferRule(string originalFieldName, int originalFieldPosition, string destinationFieldName, int destinationFieldPosition)
        {
            // Both names must be non-empty and both positions zero or greater.
            if (string.IsNullOrEmpty(destinationFieldName) || string.IsNullOrEmpty(originalFieldName) ||
                originalFieldPosition < 0 || destinationFieldPosition < 0)
            {
                throw new ArgumentException();
            }
            OriginalFieldPosition = originalFieldPosition;
            DestinationFieldPosition = destinationFieldPosition;
            OriginalFieldName = originalFieldName;
            DestinationFieldName = destinationFieldName;
        }
    }

    /// <summary>
    /// A data transfer map is used when we need to transfer records of a type to another
    /// type. For example when two types have the same data and only a name (and therefore, a type name)
    /// are different. Two types that are structurally identical are incompatible, even when the are structurally
    /// identical.
    /// We are creating a mapping here between the source type and the destination type.
    /// </summary>
    [Serializable]
    internal class DataTransferMap
    {
        /// <summary>
        /// Name of the original type
        /// </summary>
        public string OriginalTypeName;
        /// <summary>
        /// Name of the destination type
        /// </summary>
        public string DestinationTypeName;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTransferMap"/> class.
        /// </summary>
        public DataTransferMap()
        {
            rulesByFieldPosition = new Dictionary<int, DataTransferRule>();
            rulesByFieldName = new Dictionary<string, DataTransferRule>();
        }

        /// <summary>
        /// The rules by field position
        /// </summary>
        internal Dictionary<int, DataTransferRule> rulesByFieldPosition;
        /// <summary>
        /// The rules by field name
        /// </summary>
        internal Dictionary<string, DataTransferRule> rulesByFieldName;

        /// <summary>
        /// Indexer. Finds a map by field name
        /// </summary>
        /// <value>The <see cref="DataTransferRule"/>.</value>
        public DataTransferRule this[string fieldName]
        {
            // An unknown name throws KeyNotFoundException.
            get
            {
                return rulesByFieldName[fieldName];
            }
        }

        /// <summary>
        /// Indexer. Finds a map by position
        /// </summary>
        /// <value>The <see cref="DataTransferRule"/>.</value>
        public DataTransferRule this[int fieldPosition]
        {
            // An unknown position throws KeyNotFoundException.
            get
            {
                return rulesByFieldPosition[fieldPosition];
            }
        }

        /// <summary>
        /// Adds a transformation rule to the transformation map
        /// </summary>
        /// <param name="rule">Rule to be added</param>
        /// <exception cref="System.ArgumentNullException">rule</exception>
        /// <exception cref="System.ArgumentException"></exception>
        public void AddRule(DataTransferRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            // Rules are keyed by the original name and the original position. A duplicate of
            // either is rejected before anything is added, so the two dictionaries always hold the
            // same rules.
            if (rulesByFieldName.ContainsKey(rule.OriginalFieldName) || rulesByFieldPosition.ContainsKey(rule.OriginalFieldPosition))
            {
                throw new ArgumentException(string.Format("The rule for the field {0} at position {1} already exists", rule.OriginalFieldName, rule.OriginalFieldPosition));
            }
            rulesByFieldPosition.Add(rule.OriginalFieldPosition, rule);
            rulesByFieldName.Add(rule.OriginalFieldName, rule);
        }
    }
}
