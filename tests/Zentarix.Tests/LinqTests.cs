/*
 * Tests of the LINQ provider. Most run a query against a FakeServer and compare the query text it
 * received, checking how Where, OrderBy, Skip, Take, captured values, numbers, parentheses and
 * Length are translated. Others store objects in a TestDatabase and run the query for real, so
 * quotes, dates, enums and Math.Log must reach the server in a form that matches the stored data.
 * Ns.Person sits in its own namespace so the sent text shows its full name.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;
using Zentarix.Client;
using Zentarix.Linq;

namespace Ns
{
    /// <summary>
    /// Public fields of each kind the translation tests use: int, string, int array, DateTime and
    /// double.
    /// </summary>
    public class Person
    {
        public int Age;
        public string Name;
        public int[] Scores;
        public DateTime Born;
        public double Score;
    }
}

namespace Zentarix.Tests
{
    public class LinqTests
    {
        /// <summary>Runs the query on a DB whose server is a FakeServer and returns the text the server got.</summary>
        static string Sent(Func<Query<Ns.Person>, Query<Ns.Person>> build)
        {
            var server = new FakeServer();
            // ToList enumerates the query so it is actually sent; only the last text the server
            // got is returned.
            build(server.Client().Query<Ns.Person>()).ToList();
            return server.Query;
        }

        [Fact]
        public void WhereOrderSkipAndTakeBecomeTheServersQueryText()
        {
            // Skip and Take go before the type name as SKIP and TOP, && becomes AND, != becomes
            // <>, and OrderByDescending becomes ORDER BY with DESC.
            Assert.Equal("SELECT SKIP 5 TOP 10 Ns.Person WHERE Age > 28 AND Name <> 'Bob' ORDER BY Age DESC",
                Sent(q => q.Where(p => p.Age > 28 && p.Name != "Bob").OrderByDescending(p => p.Age).Skip(5).Take(10)));
        }

        [Fact]
        public void QueryMadeFromAnExpressionCanBeOrdered()
        {
            var server = new FakeServer();
            var provider = new DbQueryProvider();
            provider.SetDB(server.Client());
            // The query starts from a Constant holding an empty array queryable rather than from
            // Query, and OrderBy on it must still produce a query for Ns.Person.
            new Query<Ns.Person>(provider, System.Linq.Expressions.Expression.Constant(new Ns.Person[0].AsQueryable())).OrderBy(p => p.Age).ToList();
            Assert.Equal("SELECT Ns.Person ORDER BY Age", server.Query);
        }

        [Fact]
        public void ChainedFiltersAreAllApplied()
        {
            // Each further Where is joined with AND, and the first filter's OR is parenthesised so
            // it keeps its meaning next to the ANDs.
            Assert.Equal("SELECT Ns.Person WHERE (Age > 28 OR Age < 3) AND Name <> 'Bob' AND Age <> 40",
                Sent(q => q.Where(p => p.Age > 28 || p.Age < 3).Where(p => p.Name != "Bob").Where(p => p.Age != 40)));
        }

        [Fact]
        public void ProjectionsQueryTheStoredType()
        {
            var server = new FakeServer();
            server.Client().Store(new Ns.Person { Name = "Ann", Age = 31 });

            // The server gets a query for the stored type even when the lambda returns the whole
            // object or an anonymous type; the projection is then applied to the results.
            Assert.Equal("Ann", ((Ns.Person)server.Client().Query<Ns.Person>().SelectX<Ns.Person, object>(p => p).Single()).Name);
            Assert.Equal("Ann", server.Client().Query<Ns.Person>().Where(p => p.Age > 1).SelectX(p => new { p.Name }).Single().Name);
            Assert.Equal("SELECT Ns.Person WHERE Age > 1", server.Query);

            // Enumerated without its element type, as data binding does, it still gives the projection.
            var names = new System.Collections.ArrayList();
            foreach (object name in (System.Collections.IEnumerable)server.Client().Query<Ns.Person>().SelectX(p => p.Name))
                names.Add(name);
            Assert.Equal(new object[] { "Ann" }, names.ToArray());
        }

        [Fact]
        public void CapturedVariablesAreWrittenAsLiterals()
        {
            string name = "Bob", none = null;
            // Captured locals are read when the query is translated; a null string becomes NULL,
            // compared with = as written.
            Assert.Equal("SELECT Ns.Person WHERE Name = 'Bob' OR Name = NULL", Sent(q => q.Where(p => p.Name == name || p.Name == none)));
        }

        [Fact]
        public void QuotesAndDatesInFiltersReachTheServerAsWritten()
        {
            using (var t = new TestDatabase())
            {
                // The time includes milliseconds, so an exact match on Born needs them to survive
                // into the literal.
                var born = new DateTime(1990, 5, 6, 13, 14, 15, 500);
                t.Db.RegisterType(typeof(Ns.Person));
                t.Db.Store(new Ns.Person { Name = "O'Neil", Born = born });
                t.Db.Store(new Ns.Person { Name = "Al", Born = born.AddDays(1) });
                string name = "O'Neil";

                // The apostrophe in O'Neil must be escaped for the server both as a constant and
                // as a captured variable.
                Assert.Equal("O'Neil", t.Db.Query<Ns.Person>().Where(p => p.Name == "O'Neil").Single().Name);
                Assert.Equal("O'Neil", t.Db.Query<Ns.Person>().Where(p => p.Name == name).Single().Name);
                Assert.Equal("O'Neil", t.Db.Query<Ns.Person>().Where(p => p.Born == born).Single().Name);
            }
        }

        [Fact]
        public void CapturedEnumIsWrittenAsItsNumber()
        {
            using (var t = new TestDatabase())
            {
                t.Db.RegisterType(typeof(Ns.Customer));
                t.Db.Store(new Ns.Customer { Name = "Ann", Day = DayOfWeek.Friday });
                var day = DayOfWeek.Friday;
                Assert.Equal("Ann", t.Db.Query<Ns.Customer>().Where(c => c.Day == day).Single().Name);
            }
        }

        [Fact]
        public void DecimalNumbersAreWrittenWithAPointInAnyCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so the expected text checks
            // that both the constant 2.5 and the captured 3.5 are written with a point.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                double limit = 3.5;
                Assert.Equal("SELECT Ns.Person WHERE Score > 2.5 AND Score < 3.5", Sent(q => q.Where(p => p.Score > 2.5 && p.Score < limit)));
            }
            finally
            {
                // Restored in finally so a failing assertion does not leave the thread in German
                // culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MembersOfACapturedObjectAreWrittenAsTheirValues()
        {
            var bob = new Ns.Person { Name = "Bob", Age = 30 };
            // Fields of a captured object are evaluated to their values rather than sent as member
            // paths.
            Assert.Equal("SELECT Ns.Person WHERE Name = 'Bob' AND Age > 30", Sent(q => q.Where(p => p.Name == bob.Name && p.Age > bob.Age)));
        }

        [Fact]
        public void ArrayElementByPositionIsRefused()
        {
            // Indexing an array field by position has no translation, and Sent throws
            // ZentarixException.
            Assert.Throws<ZentarixException>(() => Sent(q => q.Where(p => p.Scores[1] > 2)));
        }

        [Fact]
        public void LogarithmKeepsItsBase()
        {
            using (var t = new TestDatabase())
            {
                t.Db.RegisterType(typeof(Ns.Person));
                t.Db.Store(new Ns.Person { Name = "Al", Age = 16 });
                t.Db.Store(new Ns.Person { Name = "Bo", Age = 64 });

                // With base 2, the log of 16 is 4 and of 64 is 6, so only Bo passes > 5; a natural
                // log would give about 2.77 and 4.16, and neither would match.
                Assert.Equal("Bo", t.Db.Query<Ns.Person>().Where(p => Math.Log(p.Age, 2) > 5).Single().Name);
            }
        }

        [Fact]
        public void GroupingParenthesesAreKept()
        {
            // Parentheses from the lambda are kept, and the unary minus is written with a space
            // before it, which gives the double space after >.
            Assert.Equal("SELECT Ns.Person WHERE (Age + 1) * 2 >  -(Age - 30) AND (Name = 'Bob' OR Name = 'Al')",
                Sent(q => q.Where(p => (p.Age + 1) * 2 > -(p.Age - 30) && (p.Name == "Bob" || p.Name == "Al"))));
        }

        [Fact]
        public void LengthWrapsOnlyTheMemberItIsReadFrom()
        {
            // String Length becomes StrLen and array Length becomes Len, each wrapping just the
            // member, and ! becomes NOT around a parenthesised comparison.
            Assert.Equal("SELECT Ns.Person WHERE Age > 1 AND StrLen(Name) > 3 AND  NOT (Len(Scores) > 2)",
                Sent(q => q.Where(p => p.Age > 1 && p.Name.Length > 3 && !(p.Scores.Length > 2))));
        }
    }
}
