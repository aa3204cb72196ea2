/*
 * Orders conditions for sorting by the fields their parameters reference. A condition whose
 * parameters reach a higher field order sorts first. Among conditions with the same highest order,
 * the one whose parameters count fewer fields along their chains sorts first. Both rules look only
 * at the Parameter items in RpnValues, so constants and operators do not affect the order.
 */
using System.Collections.Generic;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.Common;
using LogicalTableSearch;

namespace Zentarix.LogicalTable.Optimizer
{
    class PhysConditionComparer : IComparer<Condition>
    {
        /// <summary>
        /// Finds the largest FieldOrder among each condition's parameters, or -1 if it has none. A
        /// higher maximum returns -1 and sorts first: maxima of 3 and 1 put x before y.
        /// </summary>
        private int fieldOrderRule(Condition x, Condition y)
        {
            int x_maxOrder = -1;
            int y_maxOrder = -1;
            int fieldOrder;

            foreach (RpnItem item in x.RpnValues)
                if (item.ItemType == RpnItemTypes.Parameter)
                {
                    fieldOrder = ((RpnParameter)item).FieldInfo.FieldOrder;
                    if (fieldOrder > x_maxOrder)
                        x_maxOrder = fieldOrder;
                }

            foreach (RpnItem item in y.RpnValues)
                if (item.ItemType == RpnItemTypes.Parameter)
                {
                    fieldOrder = ((RpnParameter) item).FieldInfo.FieldOrder;
                    if (fieldOrder > y_maxOrder)
                        y_maxOrder = fieldOrder;
                }

            if (x_maxOrder > y_maxOrder)
                return -1;
            if (x_maxOrder == y_maxOrder)
                return 0;
            return 1;
        }

        /// <summary>
        /// A parameter that has an infoChain counts its chain's length, and any other parameter
        /// counts 1. A condition with two plain parameters scores 2 and sorts before one with a
        /// three-link chain.
        /// </summary>
        private int parametersCountRule(Condition x, Condition y)
        {
            int x_ParamCount = 0;
            int y_ParamCount = 0;

            foreach (RpnItem item in x.RpnValues)
                if (item.ItemType == RpnItemTypes.Parameter)
                {
                    var paramItem = (RpnParameter)item;
                    if (paramItem.infoChain != null)
                        x_ParamCount += paramItem.infoChain.Count;
                    else
                        x_ParamCount++;
                }

            foreach (RpnItem item in y.RpnValues)
                if (item.ItemType == RpnItemTypes.Parameter)
                {
                    var paramItem = (RpnParameter)item;
                    if (paramItem.infoChain != null)
                        y_ParamCount += paramItem.infoChain.Count;
                    else
                        y_ParamCount++;
                }

            // Unlike fieldOrderRule, the larger count compares as 1 here.
            if (x_ParamCount == y_ParamCount)
                return 0;
            if (x_ParamCount > y_ParamCount)
                return 1;
            return -1;
        }

        /// <summary>
        /// The parameter count is consulted only when the field-order maxima tie.
        /// </summary>
        public int Compare(Condition x, Condition y)
        {
            int res = fieldOrderRule(x, y);
            if (res == 0)
                res = parametersCountRule(x, y);
            return res;
        }
    }
}
