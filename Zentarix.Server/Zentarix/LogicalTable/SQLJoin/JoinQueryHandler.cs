/*
 * Rejects SQL queries that join tables by raising a ZentarixDbException carrying the
 * JOINNotSupported text.
 */
using Zentarix.Client;
using SQLParser;
using Zentarix.LogicalTable.LogicalTableSearch;
using System.Collections.Generic;
using Zentarix.Common;

namespace Zentarix.LogicalTable.SQLJoin
{
    /// <summary>
    /// Every member throws, so joined queries always fail with JOINNotSupported, starting at
    /// construction.
    /// </summary>
    internal sealed class JoinQueryHandler
    {
        /// <summary>
        /// Because the constructor always throws, no instance can ever exist, so the instance
        /// methods below cannot be reached.
        /// </summary>
        public JoinQueryHandler(MetaTables meta, Database curDatabase)
        {
            throw new ZentarixDbException(Text.JOINNotSupported);
        }

        /// <summary>
        /// The out parameter whereCond is never assigned, which C# accepts because the body ends
        /// only in a throw.
        /// </summary>
        public void SetQueryParameters(string query, PreparsedQuery preparsed, List<string> aliases,
            out Condition whereCond,
            Parameters parameters)
        {
            throw new ZentarixDbException(Text.JOINNotSupported);
        }

        public long[] ExecuteJoinedQuery()
        {
            throw new ZentarixDbException(Text.JOINNotSupported);
        }

        public long[] ExecuteSingleJoinedQuery(string selected)
        {
            throw new ZentarixDbException(Text.JOINNotSupported);
        }

        public void ParseJoinConditions(JoinItem root, MetaTables meta, 
            List<RetType> retTypes, Parameters parameters)
        {
            throw new ZentarixDbException(Text.JOINNotSupported);
        }
    }
}
