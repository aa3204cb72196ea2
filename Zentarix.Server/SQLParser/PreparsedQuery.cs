/*
 * Holds the parts of a parsed query: order-by and where text, a join tree root, top and skip
 * counts or their parameter names, and return types.
 */
using System.Collections.Generic;
using Zentarix.LogicalTable.SQLJoin;

namespace SQLParser
{
    internal class PreparsedQuery
    {
        public string orderByString;
        public string whereString;
        public JoinItem Root;
        public int top;
        public int skip;
        public string topParameter;
        public string skipParameter;
        public List<RetType> retTypes;

        public PreparsedQuery()
        {
        }
    }
}
