/*
 * Unit tests of the SQL-like query parser. Parse runs PreParsing and then ParseQuery on the where
 * and order-by parts that step split out, and Rpn flattens a parsed Condition into its reverse
 * Polish chain so it can be compared as text. The tests check operator precedence, quoted strings
 * and named parameters, BETWEEN and IN, LIKE with a culture, ORDER BY keys, clauses over several
 * lines, SKIP and TOP, binding fields to aliased tables and their subtypes, and the errors raised
 * for malformed text.
 */
using System.Collections.Generic;
using System.Linq;
using LogicalTableSearch;
using SQLParser;
using Xunit;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.LogicalTable.SQLJoin;

namespace Zentarix.Tests
{
    public class ParserTests
    {
        /// <summary>Parses a query as Database.Get does.</summary>
        static (PreparsedQuery pq, Condition where, Condition[] order, OrderParameter[] ascend) Parse(string query)
        {
            // PreParsing must run first: it yields whereString and orderByString, which ParseQuery
            // turns into conditions.
            var pq = QueryParser.PreParsing(query);
            QueryParser.ParseQuery(query, pq.whereString, pq.orderByString, out var where, out var order, out var ascend);
            return (pq, where, order, ascend);
        }

        /// <summary>The RPN chain: fields by name, strings quoted, operations by their label.</summary>
        static string Rpn(Condition c) =>
            string.Join(" ", c.RpnValues.Select(i => i is RpnParameter p ? p.Name : i is RpnStringValue s ? "'" + s.Value + "'" : i.ToString()));

        [Fact]
        public void OperatorsBindByPrecedence()
        {
            // The postfix order shows * binding tighter than +, both tighter than =, and NOT
            // tighter than AND, which is tighter than OR.
            Assert.Equal("a b c * + 7 = d NOT e AND OR", Rpn(Parse("select T where a + b * c = 7 or not d and e").where));
        }

        [Fact]
        public void StringsKeepTheirQuotesAndKeywordsAndParametersAreNamed()
        {
            var where = Parse("select T where Name = 'it''s where, or' and Age > @min order by Age").where;
            // A doubled quote inside a string becomes one quote, and the where, comma and or
            // inside it are not taken as keywords or separators.
            Assert.Equal("Name 'it's where, or' = Age @min > AND", Rpn(where));
            // The named parameter is listed without its @.
            Assert.Equal(new[] { "min" }, where.getNamedParams());
        }

        [Fact]
        public void BetweenTakesThreeOperandsAndInCountsItsList()
        {
            // 260 = one tested value (1 << 8) and four values in all
            Assert.Equal("Age 18 65 BETWEEN Id 1 2 3 260 IN AND", Rpn(Parse("select T where Age between 18 and 65 and Id in (1, 2, 3)").where));
        }

        [Fact]
        public void LikeWithAConstantPatternKeepsItsCulture()
        {
            // With a constant pattern, LIKE compiles into a single RpnStaticRegexOperation, so the
            // chain holds just the field and that operation, with no separate string value.
            var chain = Parse("select T where Name like[c1033] 'A%'").where.RpnValues;
            var like = Assert.IsType<RpnStaticRegexOperation>(chain[1]);
            Assert.Equal("Name", ((RpnParameter)chain[0]).Name);
            Assert.Equal(2, chain.Length);
            Assert.Equal("A%", like.StrPattern);
            // The number in brackets after like becomes the LCID of the culture used for matching.
            Assert.Equal(1033, like.Culture.LCID);
        }

        [Fact]
        public void OrderByGivesOneConditionAndDirectionPerKey()
        {
            // Names that begin with Desc or Asc, such as Description and Ascent, are still field
            // names; a key with no direction is ascending, and ASC and DESC may be in capitals.
            var q = Parse("select T order by Age desc, Description, Cascade ASC, Ascent DESC");
            Assert.Equal(new[] { "Age", "Description", "Cascade", "Ascent" }, q.order.Select(Rpn));
            Assert.Equal(new[] { false, true, true, false }, q.ascend.Select(o => o.Ascend));
        }

        [Fact]
        public void ClausesRunOverSeveralLines()
        {
            // CRLF breaks and indentation may appear inside and between clauses, and "T p" gives
            // table T the alias p.
            var q = Parse("select p from\r\nT p\r\nwhere Age > 1\r\n  and Name = 'x'\r\norder by Age desc,\r\n  Name");
            Assert.Equal("Age 1 > Name 'x' = AND", Rpn(q.where));
            Assert.Equal(new[] { "Age", "Name" }, q.order.Select(Rpn));
            Assert.Equal(new[] { false, true }, q.ascend.Select(o => o.Ascend));
            Assert.Equal("p", q.pq.retTypes[0].alias);
            Assert.Equal("T", ((SingleTable)q.pq.Root).typeName);
        }

        [Fact]
        public void SkipAndTopTakeNumbersOrParameters()
        {
            // SKIP takes a parameter, stored by name without @, and TOP takes a number; only marks
            // the return type, and the dotted name is kept whole as its alias.
            var pq = Parse("select skip @s top 10 only MyApp.Person").pq;
            Assert.Equal("s", pq.skipParameter);
            Assert.Equal(10, pq.top);
            Assert.True(pq.retTypes[0].only);
            Assert.Equal("MyApp.Person", pq.retTypes[0].alias);
        }

        /// <summary>A type whose fields are declared in Ns.Person, as MetaTables loads them.</summary>
        static TypeMetatable Type(string name, long mask, string field)
        {
            // The field goes into all three caches under its short, medium and full keys, and the
            // full key uses Ns.Person as the declaring type even for other types.
            var t = new TypeMetatable { TypeName = "Ns." + name, ShortName = name, Mask = mask, fieldsCache = new Dictionary<string, FieldMetatable>(),
                fieldsCacheShort = new Dictionary<string, FieldMetatable>(), fieldsCacheMedium = new Dictionary<string, FieldMetatable>() };
            var f = new FieldMetatable { FieldName = field, DeclaringTypeName = "Ns.Person", Parent = t };
            t.fieldsCacheShort[field] = t.fieldsCacheMedium[name + "." + field] = t.fieldsCache["Ns.Person." + field] = f;
            return t;
        }

        [Fact]
        public void FieldsBindToTheTableOfTheirAliasAndToEachSubtype()
        {
            var person = Type("Person", 0x20000000000, "Name");
            var employee = Type("Employee", 0x30000000000, "Name");
            // Employee is a child of Person, so binding against the Person table also records the
            // Employee field under that type's Mask.
            person.Children = new[] { employee };
            var table = new SingleTable { typeName = "Person", type = person, alias = "p" };
            var name = new RpnParameter("p.Name");
            // p.Name resolves because p is the table's alias; c.Name does not, and GetField then
            // returns false.
            Assert.True(table.GetField(name, true, null));
            Assert.Same(person.fieldsCacheShort["Name"], name.FieldInfo);
            Assert.Same(employee.fieldsCacheShort["Name"], name.firstFieldByType[employee.Mask]);
            Assert.False(table.GetField(new RpnParameter("c.Name"), false, null));
        }

        [Fact]
        public void TheSelectKeywordMayHaveAnyWhitespaceAroundIt()
        {
            // A leading space, a tab after select and CRLF around it all parse.
            Assert.Equal("T", Parse(" select T").pq.retTypes[0].alias);
            Assert.Equal("Age 1 >", Rpn(Parse("select\tT where Age > 1").where));
            Assert.Equal("T", Parse("\r\nSELECT\r\nT").pq.retTypes[0].alias);
        }

        [Fact]
        public void MalformedQueriesGiveQueryErrors()
        {
            // With no whitespace after select, PreParsing throws QueryIsNotSelectWhere; a dangling
            // operator gives SyntaxError, and from with no table gives a ZentarixException with
            // the FROMSyntaxError text.
            Assert.Equal(QueryExceptionCode.QueryIsNotSelectWhere, Assert.Throws<QueryException>(() => QueryParser.PreParsing("selectT")).Code);
            Assert.Equal(QueryExceptionCode.SyntaxError, Assert.Throws<QueryException>(() => Parse("select T where Age > 1 and or Age < 5")).Code);
            Assert.Equal(Zentarix.LogicalTable.Text.FROMSyntaxError, Assert.Throws<ZentarixException>(() => Parse("select T from where Age > 1")).Message);
        }
    }
}
