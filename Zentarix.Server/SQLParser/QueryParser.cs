/*
 * Turns a select-style query into search inputs for LogicalTableSearch. PreParsing runs first on
 * the raw text. It cuts out the where and order by clauses as text, reads skip and top, and
 * records the selected type. It also folds the from clause into a JoinItem tree, hiding string
 * literals, parenthesised groups and finished joins behind numbered markers (" [sN ", " [fN ", "
 * ]jN ") so keyword and comma patterns cannot match inside them. ParseQuery then compiles a where
 * statement and an order by statement into RPN Condition objects plus one OrderParameter per sort
 * key. Its results sit in a static cache keyed only by the whole query text, so the statements
 * passed with a query must be the ones taken from that same query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.SQLJoin;

namespace SQLParser {
    class QueryParser {
        /// <summary>
        /// Optional "skip" followed by a count or an @-named parameter, with an optional sign,
        /// captured in group skip; whitespace is allowed inside the value because PreParsing has
        /// already padded + and - with spaces.
        /// </summary>
        private static string skip =
            "(skip(\\s+?(?<skip>(\\+|-)?\\s*((\\d+)|(@\\s*[\\w\\d]+))))\\s*)?";

        /// <summary>
        /// Same shape as the skip fragment, captured in group top.
        /// </summary>
        private static string top =
            "(top(\\s+?(?<top>(\\+|-)?\\s*((\\d+)|(@\\s*[\\w\\d]+))))\\s*)?";

        private static Regex topPattern = new Regex(
            string.Concat(@"^\s*select\s+", skip, top),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads the "[cN]" marker that ParseQuery writes in place of a culture token; N is a key
        /// into that call's cultureValues dictionary.
        /// </summary>
        private static Regex orderCult =
            new Regex(@"^\s*\[c(?<culture>\d+)\]", RegexOptions.Compiled);

        /// <summary>
        /// A desc keyword and its surrounding whitespace become an extra comma, so the key is
        /// followed by ",," which the order by loop reads as descending.
        /// </summary>
        private static Regex descPattern =
            new Regex(@"(\s*\bdesc\b\s*)|(\s*\bdesc\b\s*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// An asc keyword just becomes a space, which leaves the default ascending order.
        /// </summary>
        private static Regex ascPattern =
            new Regex(@"(\s*\basc\b\s*)|(\s*\basc\b\s*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Shared by every caller and keyed by the full query text; ParseQuery fills entries with
        /// cloned conditions and clones them again on a hit.
        /// </summary>
        private static SimpleCache<string, ParserOut> queryCache = new SimpleCache<string, ParserOut>(80, 120);

        /// <summary>
        /// Write-only; the value is handed to a static setting on ExpressionParser, so it applies
        /// to all later parses, not just this class.
        /// </summary>
        public static ParserOptions Options {
            set { ExpressionParser.Options = value; }
        }

        /// <summary>
        /// Splits the selected-type text from everything after the first whitespace-delimited from;
        /// Singleline lets the from text span lines.
        /// </summary>
        static Regex fromPattern =
            new Regex(@"\s+from\s+(?<from>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Captures everything after select to the end; it runs after the top pattern has rewritten
        /// the start of the query to "select ".
        /// </summary>
        private static Regex selectPattern = new Regex(@"select\s+(?<selectedTypes>.+)",
                                                       RegexOptions.RightToLeft | RegexOptions.IgnoreCase |
                                                       RegexOptions.Compiled | RegexOptions.Singleline);

        private static Regex TrimPattern = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Captures the order by clause through the end of the text; Singleline lets it span lines.
        /// </summary>
        private static Regex OrderByPattern = new Regex( @"\s+order\s+by\s+(?<statement>.+)$",
                                                        RegexOptions.Compiled | RegexOptions.IgnoreCase |
                                                        RegexOptions.RightToLeft | RegexOptions.Singleline);

        /// <summary>
        /// Same for where; because PreParsing removes order by first, this capture ends where the
        /// order by clause began.
        /// </summary>
        private static Regex WherePattern = new Regex(@"\s+where\s+(?<statement>.+)$",
                                                      RegexOptions.Compiled | RegexOptions.IgnoreCase |
                                                      RegexOptions.RightToLeft | RegexOptions.Singleline);

        /// <summary>
        /// One join step: optional only, a left table or ]jN marker with optional alias, a
        /// normalized join keyword, the right side in the same form, and an on condition that stops
        /// at ')' or ','. The table class includes ']' and digits so a ]jN marker from an earlier
        /// pass counts as a table, and '&lt;' '&gt;' so generic type names fit.
        /// </summary>
        private static Regex JoinPattern =
            new Regex(
                @"(?<only>\s+only\s+)?(?<table>[\w\]\d\.<>]+)\s+(?<alias>\w+\s+)?(?<type>(join|ijoin|ljoin|rjoin|fjoin))\s+(?<only2>only\s+)?(?<table2>[\w\]\d\.<>]+)\s+(?<alias2>\w+\s+)?on(?<condition>[^\),]+)",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A plain table entry with optional only and alias, ended by the comma PreParsing splits
        /// on; unlike JoinPattern it is case-sensitive, so only a lowercase only is recognized.
        /// </summary>
        private static Regex JustTable =
            new Regex(@"(?<only>only\s+)?(?<table>[\w\]\d\.<>]+)\s+(?<alias>\w+\s+)?,", RegexOptions.Compiled);

        /// <summary>
        /// A single-quoted literal where '' stands for one quote, so 'it''s' is one match.
        /// </summary>
        private static Regex StringPattern = new Regex(@"(?<string>\'(('')|[^\'])*\')", RegexOptions.Compiled);
        /// <summary>
        /// Finds a " [sN " marker together with the whitespace around it.
        /// </summary>
        private static Regex StringFixPattern = new Regex(@"\s+\[s(?<num>\d+)\s+", RegexOptions.Compiled);

        /// <summary>
        /// Two-character operators are listed before single ones so "&lt;=" is padded as a unit
        /// rather than as "&lt;" and "=".
        /// </summary>
        private static Regex OpsPattern =
            new Regex(@"(?<ops>(&&)|(\|\|)|(<<)|(>>)|(~~)|(==)|(!=)|(>=)|(<>)|(<=)|[<>=!,\|~&\+\-*/^()])",
                      RegexOptions.Compiled);

        /// <summary>
        /// A parenthesised run; the greedy '.' lets one match span several groups such as "( a ) ,
        /// ( b )", which the replacement delegate then splits.
        /// </summary>
        private static Regex FunctionPattern = new Regex(@"(?<function>(\(.+\))+)",
                                                         RegexOptions.IgnoreCase | RegexOptions.Compiled |
                                                         RegexOptions.RightToLeft);

        /// <summary>
        /// Finds a " [fN " marker together with the whitespace around it.
        /// </summary>
        private static Regex FunctionFixPattern = new Regex(@"\s+\[f(?<num>\d+)\s+", RegexOptions.Compiled);

        /// <summary>
        /// Matches "join" or "inner join"; it runs after the right, left and full rewrites so it
        /// never touches the join word inside those.
        /// </summary>
        private static Regex InnerJoin = new Regex(@"(\s+inner)?\s+join", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex RightJoin = new Regex(@"right\s+join", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex LeftJoin = new Regex(@"left\s+join", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex FullJoin = new Regex(@"full\s+join", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Finds the first normalized join keyword and all that follows; used to keep parenthesised
        /// join groups out of function markers and to cut a join condition where the next join
        /// starts.
        /// </summary>
        private static Regex Joins =
            new Regex(@"(?<nextJ>(ijoin|ljoin|rjoin|fjoin).+)",
                      RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Takes the whole selected text as one return type with an optional leading only; the type
        /// class accepts any character, so commas and brackets stay in the alias.
        /// </summary>
        private static Regex singleRet =
            new Regex(@"^(\s+)?(?<only>only\s+)?(?<type>[\w\W\[\]\d\.\,\<\>]+)(\s+)?$",
                      RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A comma segment that has been reduced to a single ]jN marker.
        /// </summary>
        private static Regex finalTablePat =
            new Regex(@"^(\s+)?\]j(?<num>\d+)(\s+)?,$", RegexOptions.Compiled);

        /// <summary>
        /// Finds a ]jN marker in a table name so the join built for it can be fetched from jCache.
        /// </summary>
        private static Regex joinInsidePat = new Regex(@"]j(?<num>\d+)", RegexOptions.Compiled);

        /// <summary>
        /// A marker inside spaced parentheses, as left once the join within "( A ijoin B on x )"
        /// has been reduced.
        /// </summary>
        private static Regex removeBrack =
            new Regex(@"\s+\(\s+(?<j>\]j\d+)\s+\)\s+", RegexOptions.Compiled);

        /// <summary>
        /// An angle-bracketed type name with optional spaces, which exist because OpsPattern pads
        /// '&lt;' and '&gt;'; the name itself cannot contain '&lt;', '&gt;', '#' or '?'.
        /// </summary>
        private static Regex genericPattern =
            new Regex(@"(\s+)?<(\s+)?(?<type>[_\w\d\.]+)(\s+)?>", RegexOptions.Compiled);

        /// <summary>
        /// An '@' followed by whitespace and then '.' or '@'.
        /// </summary>
        private static Regex dotGenericPattern = new Regex(@"@\s+(?<dot>(@|\.))(\s+)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex paramsPattern = new Regex("");

        /// <summary>
        /// The parsed result ParseQuery keeps in queryCache for one query text.
        /// </summary>
        private struct ParserOut {
            public Zentarix.LogicalTable.LogicalTableSearch.Condition condition;
            public Zentarix.LogicalTable.LogicalTableSearch.Condition[] order;
            public LogicalTableSearch.OrderParameter[] orderParameters;
            public string normalizedWhere;
            public string[] normalizedOrder;
            public string tableName;
        }

        /// <summary>
        /// Builds the where condition and the sort conditions from statements already split out of
        /// query. On a cache hit the statements are ignored and the entry for query is returned.
        /// Otherwise the where text becomes one Condition, and the order by text is split at
        /// top-level commas, each key adding one Condition to order and one OrderParameter at the
        /// same index. Both paths return true.
        /// </summary>
        public static bool ParseQuery(string query, string conditionStatement, string orderByStatement,
                                      out Zentarix.LogicalTable.LogicalTableSearch.Condition condition,
            out Zentarix.LogicalTable.LogicalTableSearch.Condition[] order, out LogicalTableSearch.OrderParameter[] orderParameters) {
            // Outputs start as null so any part that is absent reaches the caller as null.
            condition = null;
            order = null;
            orderParameters = null;
            ParserOut opart;

            // Conditions come back through Clone(), element by element for the order array;
            // orderParameters is the cached array itself.
            if (queryCache.ContainsKey(query)) {
                opart = queryCache[query];
                condition = opart.condition == null ? null : opart.condition.Clone();

                int c = 0;
                if (opart.order == null) {
                    order = null;
                }
                else {
                    order = new Zentarix.LogicalTable.LogicalTableSearch.Condition[opart.order.Length];
                    foreach (Zentarix.LogicalTable.LogicalTableSearch.Condition cs in opart.order) {
                        order[c++] = cs.Clone();
                    }
                }
                orderParameters = opart.orderParameters;

                return true;
            }

            bool normalized;
            ParserOut ps;
            List<Zentarix.LogicalTable.LogicalTableSearch.Condition> conds;
            string where;
            string whereText;

            conds = new List<Zentarix.LogicalTable.LogicalTableSearch.Condition>();
            var orderParams = new List<LogicalTableSearch.OrderParameter>();

            where = conditionStatement;
            // An empty where statement leaves condition null.
            if (where != string.Empty) {
                var rpr1 = ExpressionParser.Parse(where, out whereText, null, out normalized).ToArray();
                condition = new Zentarix.LogicalTable.LogicalTableSearch.Condition(rpr1);
                // When the where parser reports a normalized expression, an AlmostOrder marker is
                // put first in the order list, ahead of every sort key, sorted ascending.
                if (normalized) {
                    conds.Add(new Zentarix.LogicalTable.LogicalTableSearch.Condition(new RpnItem[] {
                                                                         LogicalTableSearch.RpnParameter.AlmostOrder
                                                                     }));
                    orderParams.Add(new LogicalTableSearch.OrderParameter(true));
                }
            }
            
            // The order by text goes through three rewrites before splitting: culture tokens
            // become "[cN] ", literals become " [sN " with their values in stringValues, and desc
            // or asc become a comma or a space. For example "Name desc, Age, " becomes "Name,,
            // Age, ".
            if (orderByStatement != string.Empty) {
                string cult;
                var stringValues = new Dictionary<int, RpnStringValue>();
                var cultureValues = new Dictionary<int, CultureInfo>();
                var cultureCount = 0;
                // Each culture token gets a number starting at 1, and its CultureInfo is stored
                // under that number; a name the CultureInfo constructor rejects makes it throw
                // here.
                orderByStatement = ExpressionParser.CulturePattern.Replace(orderByStatement,
                                                                delegate(Match cultureToken) {
                                                                    cultureValues[++cultureCount] =
                                                                        new CultureInfo(cultureToken.Groups["culture"].Value);
                                                                    return string.Format("[c{0}] ", cultureCount);
                                                                });
                var stringValuesCount = 0;
                // The outer quotes are stripped and doubled quotes collapsed, so 'it''s' is stored
                // as it's under number 1 and replaced by " [s1 ".
                orderByStatement = ExpressionParser.StringPattern.Replace(orderByStatement, delegate(Match stringConst) {
                    var strt = stringConst.ToString();
                    strt = strt.Substring(1, strt.Length-2);
                    stringValues[++stringValuesCount] = new RpnStringValue(strt.Replace("''", "'"));
                    return string.Format(" [s{0} ", stringValuesCount);
                });
                // Runs after literals are hidden, so a desc or asc inside a quoted string is left
                // alone.
                orderByStatement = descPattern.Replace(orderByStatement, ",");
                orderByStatement = ascPattern.Replace(orderByStatement, " ");
                
                var normOrder = new List<string>();
                LogicalTableSearch.OrderParameter keyOrder = new LogicalTableSearch.OrderParameter();

                int keyStart;
                // A culture marker at the very start applies to the first key, and keyStart moves
                // past its ']' so the marker is not parsed as key text; without one the current
                // thread's culture is used.
                Match mm = orderCult.Match(orderByStatement);
                if (mm.Success) {
                    keyOrder.culture = cultureValues[int.Parse(mm.Groups["culture"].Value)];
                    keyStart = orderByStatement.IndexOf(']') + 1;
                } else {
                    keyOrder.culture = Thread.CurrentThread.CurrentCulture;
                    keyStart = 0;
                }
                // Parenthesis depth is tracked so a comma inside function arguments does not end a
                // key.
                int depth = 0;
                char[] chars = orderByStatement.ToCharArray();
                for (int i = 0; i < chars.Length; i++) {
                    switch (chars[i]) {
                        case '(':
                            depth++;
                            continue;
                        case ')':
                            depth--;
                            continue;
                        case ',':
                            if (depth != 0)
                                continue;
                            // The key runs from keyStart up to this comma, and its " [sN " markers
                            // are resolved through stringValues.
                            var rpr2 = ExpressionParser.Parse(orderByStatement.Substring(keyStart, i - keyStart), out cult
                                                , stringValues, out normalized).ToArray();

                            conds.Add(new Zentarix.LogicalTable.LogicalTableSearch.Condition(rpr2));

                            normOrder.Add(cult);
                            // A second comma right after the first means the key had desc. For
                            // "Name,, Age, " the key "Name" is parsed at i=4, i and keyStart
                            // become 6, and the loop's own increment then steps over the space at
                            // 6.
                            if (chars[i] == ',' && chars[i + 1] == ',') {
                                keyOrder.Ascend = false;
                                i += 2;
                                keyStart = i;
                            }
                            else {
                                // Ascending keys move keyStart just past the comma. When the text
                                // ends in ", " as PreParsing produces, this puts i on the final
                                // space and the loop ends without parsing an empty key.
                                keyOrder.Ascend = true;
                                if (orderByStatement[i] == ',')
                                    keyStart = ++i;
                            }

                            // The finished key's OrderParameter is added at the same index as its
                            // Condition, then a new one is started for the next key.
                            orderParams.Add(keyOrder);
                            keyOrder = new LogicalTableSearch.OrderParameter();
                            // The next key may start with a culture marker; orderCult allows
                            // leading whitespace, and keyStart is moved past that marker's ']'.
                            var oinner = orderCult.Match(orderByStatement.Substring(i));
                            if (oinner.Success) {
                                keyOrder.culture = cultureValues[int.Parse(oinner.Groups["culture"].Value)];
                                keyStart = orderByStatement.IndexOf(']', i)+1;
                            } else {
                                keyOrder.culture = Thread.CurrentThread.CurrentCulture;
                            }
                            continue;
                    }

                    // A last key with no comma after it, as when ParseQuery gets "Age", is parsed
                    // once the scan reaches the final character, and is always ascending.
                    if (i == chars.Length - 1) {
                        keyOrder.Ascend = true;
                        orderParams.Add(keyOrder);
                        var rpr2 = ExpressionParser.Parse(orderByStatement.Substring(keyStart, chars.Length - keyStart), out cult,
                                                          null, out normalized).ToArray();

                           conds.Add(new Zentarix.LogicalTable.LogicalTableSearch.Condition(rpr2));
                           normOrder.Add(cult);
                    }
                }

            }

            // Empty lists become null, not empty arrays. Both arrays have the same length, because
            // the AlmostOrder marker and each key add one entry to each.
            orderParameters = orderParams.Count == 0 ? null : orderParams.ToArray();
            order = conds.Count == 0 ? null : conds.ToArray();

            // The cache entry is filled with clones rather than the objects returned to the
            // caller; normalized text and table name are stored empty.
            if (condition != null) {
                ps.condition = condition.Clone();
            } else {
                ps.condition = null;
            }

            ps.normalizedOrder = new string[0];
            ps.normalizedWhere = string.Empty;
            ps.order = order == null ? null : Array.ConvertAll(order, cs => cs.Clone());
            ps.orderParameters = orderParameters;
            ps.tableName = string.Empty;
            
            // Replaces any earlier entry for the same query text.
            queryCache[query] = ps;

            return true;
        }

        /// <summary>
        /// Restores " [sN " markers from cache, padding each value with a space on both sides. One
        /// Replace pass cannot handle adjacent markers: in " [s1  [s2 " the first match takes both
        /// spaces, leaving "[s2" with no leading whitespace, so the loop repeats until none remain.
        /// A number missing from cache throws KeyNotFoundException.
        /// </summary>
        internal static string FixString(string str, Dictionary<int, string> cache) {
            while (StringFixPattern.Match(str).Success) {
                str = StringFixPattern.Replace(str, matcher => {
                    string s = cache[int.Parse(matcher.Groups["num"].Value)];
                    return string.Format(" {0} ", s);
                });
            }
            return str;
        }

        /// <summary>
        /// Works like FixString, but for " [fN " function markers.
        /// </summary>
        internal static string FixFunctions(string str, Dictionary<int, string> cache) {
            while (FunctionFixPattern.Match(str).Success) {
                str = FunctionFixPattern.Replace(str, matcher => {
                    string s = cache[int.Parse(matcher.Groups["num"].Value)];
                    return string.Format(" {0} ", s);
                });
            }
            return str;
        }

        /// <summary>
        /// Steps run in a fixed order. Literals are hidden first so later patterns never see
        /// keywords or commas inside them, and order by is cut before where because the where
        /// capture runs to the end of the text. Operators are then padded, generic brackets and
        /// join keywords normalized and parenthesised groups hidden. Skip and top, the selected
        /// type and the from clause are read last.
        /// </summary>
        internal static PreparsedQuery PreParsing(string query) {
            var results = new PreparsedQuery();
                results.orderByString = string.Empty;
                results.whereString = string.Empty;

                int stringValuesCount = 0;
                int functionValuesCount = 0;

                // The first word, after any leading whitespace, must be exactly "select".
                if (!query.TrimStart().Split((char[])null)[0].Equals("select", StringComparison.InvariantCultureIgnoreCase)) {
                    throw new QueryException(QueryExceptionCode.QueryIsNotSelectWhere, Zentarix.LogicalTable.Text.SELECTWHERESyntaxIsCorrupted);   
                }

                var stringValues = new Dictionary<int, string>();
                var functionValues = new Dictionary<int, string>();

                // Each literal, quotes included, is stored under a number starting at 1 and
                // replaced by " [sN ".
                query = StringPattern.Replace(query, delegate (Match stringConst) {
                    string s = stringConst.ToString();
                    stringValues[++stringValuesCount] = s;
                    return string.Format(" [s{0} ", stringValuesCount);
                });

                // The order by text gets its literals back and a trailing ", " so every key in
                // ParseQuery ends with a comma; the clause is removed from the query.
                query = OrderByPattern.Replace(query, delegate (Match orderMatch) {
                    results.orderByString = orderMatch.Groups["statement"].Value;
                    results.orderByString = FixString(results.orderByString, stringValues);
                    results.orderByString = FixFunctions(results.orderByString, stringValues) + ", ";
                    return string.Empty;
                });

                // Whatever follows where, plus a trailing space, becomes the where string.
                query = WherePattern.Replace(query, delegate (Match whereMatch) {
                    results.whereString = whereMatch.Groups["statement"].Value + " ";
                    results.whereString = FixString(results.whereString, stringValues);
                    results.whereString = FixFunctions(results.whereString, stringValues);
                    return string.Empty;
                });

                // Every operator gets a space on each side, e.g. "a,b" becomes "a , b"; the later
                // patterns depend on this whitespace.
                query = OpsPattern.Replace(query, " ${ops} ");
                bool more = true;
                // Repeats until a pass finds no bracketed type. The converted name is written
                // between '#' and '?' so the pattern, which needs '<', cannot match it again; both
                // characters are turned into '<' and '>' right after.
                while (more) {
                    more = false;
                    query = genericPattern.Replace(query, delegate(Match match) {
                        more = true;
                        return string.Format("#{0}?", ExpressionParser.GenericTypeConversion(match.Groups["type"].Value));
                    });
                }
                // An '@', spaces, then '.' or '@' becomes '?' plus that character, and the next
                // lines make the '?' a '>', so "@ ." ends as ">."; any other '#' or '?' outside
                // literals is converted the same way.
                query = dotGenericPattern.Replace(query, "?${dot}");
                query = query.Replace('#', '<');
                query = query.Replace('?', '>');

                // Join phrases become single tokens; plain join is rewritten last so "right join"
                // becomes "rjoin" and not "right ijoin".
                query = RightJoin.Replace(query, " rjoin ");
                query = LeftJoin.Replace(query, " ljoin ");
                query = FullJoin.Replace(query, " fjoin ");
                query = InnerJoin.Replace(query, " ijoin ");
                bool moreFunc = true;
                // Hides parenthesised groups behind " [fN " markers, looping while a pass hides
                // one. Only the first balanced group of a match is taken: in "( a ) , ( b )" depth
                // returns to zero after "( a )", which is stored as function 1 and replaced by "
                // [f1 " followed by " , ( b )" for a later pass. Groups with a join keyword are
                // kept so the join parser still sees them.
                while (moreFunc) {
                    moreFunc = false;
                    query = FunctionPattern.Replace(query, delegate(Match stringConst) {
                        string res = string.Empty;
                        string s = stringConst.ToString();
                        int c = 0;
                        if (Joins.Match(s).Success) {
                            return s;
                        }
                        for (int i = 0; i < s.Length; i++) {
                            if (s[i] == '(') {
                                c++;
                            }
                            else if (s[i] == ')') {
                                c--;
                                if (c == 0) {
                                    res = s.Substring(i + 1);
                                    s = s.Substring(0, i + 1);
                                    break;
                                }
                            }
                        }
                        moreFunc = true;
                        functionValues[++functionValuesCount] = s;
                        return string.Format(" [f{0} {1}", functionValuesCount, res);
                    });
                }
                // The final comma makes the last from segment end with one, as JustTable and
                // finalTablePat require.
                query += " ,";

                bool end = false;

                JoinItem joinItem = null;

                // -1 marks a missing skip or top. Spaces are removed from the value because
                // padding turned "-5" into " - 5". Numbers must be zero or more. "@n" sets the
                // parameter name to "n", and since int.TryParse leaves 0 in its out argument on
                // failure, the number then becomes 0. "-@n" is rejected with its own message.
                results.top = results.skip = -1;
                query = topPattern.Replace(query, delegate(Match topMatch) {
                    int topValue = -1;
                    string paramname = topMatch.Groups["top"].Value.Replace(" ", "");
                    if (topMatch.Groups["top"].Success) {
                        if (!int.TryParse(paramname, out topValue)) {
                            if (paramname[0] == '-') {
                                throw new ZentarixException(Zentarix.LogicalTable.Text.MinusAreNotAllowedInTOPNumber);
                            }
                            if (paramname[0] == '+') {
                                paramname = paramname.Substring(1);
                            }
                            if (paramname[0] != '@') {
                                throw new ZentarixException(Zentarix.LogicalTable.Text
                                    .OnlyNamedParametersOrPositiveNumbersAreAllowedForTOP);
                            }
                            results.topParameter = paramname.Substring(1);
                        }
                        else if (topValue < 0) {
                            throw new ZentarixException(Zentarix.LogicalTable.Text.OnlyNamedParametersOrPositiveNumbersAreAllowedForTOP);
                        }
                    }
                    results.top = topValue;

                    int skipValue = -1;
                    paramname = topMatch.Groups["skip"].Value.Replace(" ", "");
                    if (topMatch.Groups["skip"].Success) {
                        if (!int.TryParse(paramname, out skipValue)) {
                            if (paramname[0] == '-') {
                                throw new ZentarixException(Zentarix.LogicalTable.Text.MinusAreNotAllowedInTOPNumber);
                            }
                            if (paramname[0] == '+') {
                                paramname = paramname.Substring(1);
                            }
                            if (paramname[0] != '@') {
                                throw new ZentarixException(Zentarix.LogicalTable.Text
                                    .OnlyNamedParametersOrPositiveNumbersAreAllowedForTOP);
                            }
                            results.skipParameter = paramname.Substring(1);
                        }
                        else if (skipValue < 0) {
                            throw new ZentarixException(Zentarix.LogicalTable.Text.OnlyNamedParametersOrPositiveNumbersAreAllowedForTOP);
                        }
                    }
                    results.skip = skipValue;
                    return "select ";
                });

                // The selected text, without its from clause, becomes one RetType, and the query
                // is reduced to the from text.
                results.retTypes = new List<RetType>();
                query = selectPattern.Replace(query, delegate(Match selectMatch) {
                    string selectedTypes = selectMatch.Groups["selectedTypes"].Value;
                    string from = string.Empty;
                    selectedTypes = fromPattern.Replace(selectedTypes, delegate(Match fromMatcher) {
                        from = fromMatcher.Groups["from"].Value;
                        return " ";
                    });
                    // The loop runs once over the whole selected text minus its last character,
                    // which is the space returned by the from replacement when a from clause
                    // exists; an empty selection adds no RetType.
                    foreach (string typ in new[] { selectedTypes.Substring(0, selectedTypes.Length - 1) }) {
                        if (!typ.Equals(string.Empty)) {
                            var m = singleRet.Match(typ);
                            if (m.Success) {
                                var retType = new RetType();
                                retType.only = m.Groups["only"].Success;
                                retType.alias = m.Groups["type"].Value.Trim();
                                results.retTypes.Add(retType);
                            }
                            else {
                                throw new ZentarixException(Zentarix.LogicalTable.Text.SELECTSyntaxIsCorrupted);
                            }
                        }
                    }
                    // Without a from clause the query becomes blank, the loop below stops at once,
                    // and Root is left null.
                    return " " + from;
                });
            
                int jCount;
                var jCache = new Dictionary<int, JoinItem>();
                // Takes the from text one comma-ended segment at a time; each segment is a join
                // chain or a single table, and segments are combined in turn as inner joins on the
                // condition "true".
                while (!end) {
                    string partOfQuery;
                    var i = query.IndexOf(',');
                    if (i < 0) {
                        partOfQuery = query;
                        end = true;
                        if (partOfQuery.Trim() == string.Empty)
                            break;
                    }
                    else {
                        partOfQuery = query.Substring(0, i + 1);
                        query = query.Substring(i + 1);
                    }

                    // Marker numbers restart at 0 for every segment, so a ]jN only refers to joins
                    // built within that segment.
                    jCache.Clear();
                    jCount = 0;
                    var stop = false;
                    if (JoinPattern.Match(partOfQuery).Success) {
                        // Each pass replaces every join step it matches with " ]jN " and stores
                        // the JoinItem under N; a pass with no match ends the loop. For "A ijoin B
                        // on x ijoin C on y ," the first match swallows " x ijoin C on y " as its
                        // condition, which is cut to " x ", leaving " ]j0 ijoin C on y ,"; the
                        // next pass joins ]j0 with C as ]j1.
                        while (!stop) {
                            stop = true;
                            partOfQuery = JoinPattern.Replace(partOfQuery, delegate(Match jnTablesMatch) {
                                stop = false;
                                JoinType jType;
                                string j2;
                                string j1;

                                if (jnTablesMatch.Groups["type"].Success) {
                                    switch (jnTablesMatch.Groups["type"].Value.ToLower().Trim()) {
                                        case "ljoin":
                                            jType = JoinType.Left;
                                            break;

                                        case "rjoin":
                                            jType = JoinType.Right;
                                            break;

                                        case "ijoin":
                                        case "join":
                                            jType = JoinType.Inner;
                                            break;

                                        case "fjoin":
                                            jType = JoinType.Full;
                                            break;

                                        default:
                                            throw new ZentarixException(Zentarix.LogicalTable.Text.IllegalJOINType);
                                    }
                                }
                                else {
                                    jType = JoinType.Inner;
                                }
                                // table2 is the right side and table the left; a ]jN name is
                                // fetched from jCache, anything else becomes a SingleTable with
                                // its alias and only flag.
                                j2 = jnTablesMatch.Groups["table2"].Value.Trim();
                                j1 = jnTablesMatch.Groups["table"].Value.Trim();
                                var jTablem = joinInsidePat.Match(j2);
                                JoinItem jTable;
                                if (jTablem.Success) {
                                    jTable = jCache[int.Parse(jTablem.Groups["num"].Value)];
                                }
                                else {
                                    jTable = new SingleTable();
                                    if (jnTablesMatch.Groups["alias2"].Success) {
                                        ((SingleTable)jTable).alias = jnTablesMatch.Groups["alias2"].Value.Trim();
                                    }
                                    ((SingleTable)jTable).typeName = jnTablesMatch.Groups["table2"].Value.Trim();
                                    ((SingleTable)jTable).isOnly = jnTablesMatch.Groups["only2"].Success;
                                }
                                jTablem = joinInsidePat.Match(j1);
                                JoinItem jTable2;
                                if (jTablem.Success) {
                                    jTable2 = jCache[int.Parse(jTablem.Groups["num"].Value)];
                                }
                                else {
                                    jTable2 = new SingleTable();
                                    if (jnTablesMatch.Groups["alias"].Success) {
                                        ((SingleTable)jTable2).alias = jnTablesMatch.Groups["alias"].Value.Trim();
                                    }
                                    ((SingleTable)jTable2).typeName = jnTablesMatch.Groups["table"].Value.Trim();
                                    ((SingleTable)jTable2).isOnly = jnTablesMatch.Groups["only"].Success;
                                }
                                // The condition is cut at the first join keyword inside it, and
                                // that tail is put back after the new marker so the next pass can
                                // join the result with the following table.
                                var jConds = jnTablesMatch.Groups["condition"].Value;
                                var jCondParts = Joins.Match(jConds);
                                string rest = string.Empty;
                                if (jCondParts.Success) {
                                    rest = jCondParts.Groups["nextJ"].Value;
                                    jConds = jConds.Substring(0, jCondParts.Index);
                                }
                                // The left side is passed first. Function markers are restored
                                // before string markers because a restored function can itself
                                // hold " [sN " markers.
                                jCache[jCount] = JoinItem.Join(jTable2, jTable, jType,
                                                  FixString(
                                                      FixFunctions(jConds, functionValues),
                                                      stringValues), null);
                                return string.Format(" ]j{0} {1}", jCount++, rest);
                            });
                            // Strips spaced parentheses around a lone marker while the text keeps
                            // shrinking, so in "( A ijoin B on x ) ijoin C on y" the next pass can
                            // take ]j0 as its left table; the condition class stopping at ')'
                            // keeps x inside its group.
                            var len = partOfQuery.Length;
                            while ((partOfQuery = removeBrack.Replace(partOfQuery, " ${j} ")).Length < len) {
                                len = partOfQuery.Length;
                            }
                        }
                        // A segment reduced to one marker is joined onto the result so far as an
                        // inner join on "true".
                        var m2 = finalTablePat.Match(partOfQuery);
                        if(m2.Success) {
                            joinItem = JoinItem.Join(joinItem, jCache[int.Parse(m2.Groups["num"].Value)], JoinType.Inner, "true", null);
                        }
                    }
                    else {
                        // A segment without a join must be one table followed by its comma, or
                        // FROMSyntaxError is thrown.
                        var m2 = JustTable.Match(partOfQuery);
                        if (m2.Success) {
                            var tab = new SingleTable();
                            tab.typeName = m2.Groups["table"].Value.Trim();
                            tab.isOnly = m2.Groups["only"].Success;
                            if (m2.Groups["alias"].Success) {
                                tab.alias = m2.Groups["alias"].Value.Trim();
                            }
                            joinItem = JoinItem.Join(joinItem, tab, JoinType.Inner, "true", null);
                        }
                        else {
                            throw new ZentarixException(Zentarix.LogicalTable.Text.FROMSyntaxError);
                        }
                    }
                }
                // Each segment was joined onto the previous result, the first one with null as the
                // left argument.
                results.Root = joinItem;
                return results;
        }
    }
}
