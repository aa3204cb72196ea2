/*
 * Runs query text, and LINQ built on it, against a TestDatabase and checks which stored objects
 * come back and in what order. Seed builds a shared four-person set, and Names joins the result
 * names with spaces, so result order is part of every assertion on it. The nested classes give
 * single tests their own data shapes: reference chains broken by null, arrays with null or empty
 * members, and pairs or nests of arrays. The tests cover comparisons, path fields, array functions
 * (any, all, sum, len, max, min), ordering with skip and top, parameters, projection and the text
 * of query errors.
 */
using System.Collections;
using System.Linq;
using Xunit;
using Zentarix.Client;
using Zentarix.Linq;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.Tests
{
    /// <summary>
    /// A stored type whose double field is compared against parameters of byte, uint and float
    /// types.
    /// </summary>
    public class Reading
    {
        public string Name;
        public double Value;
    }

    public class QueryTests
    {
        /// <summary>Ann 30, Bob 40, Cy 25 and Dan 40, stored in this order; Ann and Cy live in Oslo.</summary>
        static TestDatabase Seed()
        {
            var t = new TestDatabase();
            // Ann and Cy share the one oslo instance, and Bob and Dan share paris, so path queries
            // reach the same City from two people.
            City oslo = new City { Name = "Oslo" }, paris = new City { Name = "Paris" };
            t.Db.Store(new Person { Name = "Ann", Age = 30, Email = "ann@x", Home = oslo, Scores = new[] { 1, 2 } });
            t.Db.Store(new Person { Name = "Bob", Age = 40, Email = "bob@x", Home = paris, Scores = new[] { 3 } });
            // Cy is stored with no Scores at all, unlike the others, so array conditions must pass
            // over a missing array.
            t.Db.Store(new Person { Name = "Cy", Age = 25, Email = "cy@x", Home = oslo });
            t.Db.Store(new Person { Name = "Dan", Age = 40, Email = "dan@x", Home = paris, Scores = new[] { 2, 5 } });
            return t;
        }

        /// <summary>
        /// Every result is cast to Person, so a result of any other type makes Cast throw an
        /// InvalidCastException.
        /// </summary>
        static string Names(IEnumerable people) => string.Join(" ", people.Cast<Person>().Select(p => p.Name));

        [Fact]
        public void WhereMatchesIndexedPlainAndPathFields()
        {
            using (var t = Seed())
            {
                // Only Bob's Email matches, so the equality must pick one row out of four.
                Assert.Equal("Bob", Names(t.Db.ExecuteQuery("select Person where Email = 'bob@x'")));
                // Ages 30, 40, 25 and 40 leave out only Cy's 25, and the other three keep their
                // storing order.
                Assert.Equal("Ann Bob Dan", Names(t.Db.ExecuteQuery("select Person where Age > 28")));
                // The condition follows the Home reference to the City's Name; Ann and Cy point at
                // the same oslo object.
                Assert.Equal("Ann Cy", Names(t.Db.ExecuteQuery("select Person where Home.Name = 'Oslo'")));
            }
        }

        public class Land
        {
            public string Name;
        }

        public class Town
        {
            public string Name;
            public Land Land;
        }

        public class Resident
        {
            public string Name;
            public Town Home;
        }

        [Fact]
        public void AFieldBehindANullReferenceEarlyInTheChainReadsAsNull()
        {
            using (var t = new TestDatabase())
            {
                // Resident a has the full chain, b has no Home, and c has a Home whose Land is
                // null.
                t.Db.Store(new Resident { Name = "a", Home = new Town { Name = "Oslo", Land = new Land { Name = "Norway" } } });
                t.Db.Store(new Resident { Name = "b" });
                t.Db.Store(new Resident { Name = "c", Home = new Town { Name = "Nowhere" } });
                // Only a reaches a Land named Norway.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Resident where Home.Land.Name = 'Norway'").Cast<Resident>().Select(r => r.Name));
                // Both b (null at the first step) and c (null at the second) count as not equal to
                // 'Norway', so a break anywhere in the chain reads as a null value rather than
                // dropping the row.
                Assert.Equal(new[] { "b", "c" }, t.Db.ExecuteQuery("select Resident where Home.Land.Name <> 'Norway'").Cast<Resident>().Select(r => r.Name));
            }
        }

        public class Member
        {
            public string Name;
            public Town Home;
            public int[] Scores;
        }

        public class Crew
        {
            public Member[] Members;
        }

        public class Club
        {
            public string Name;
            public Crew Crew;
        }

        [Fact]
        public void AMissingMemberOfAnArrayDoesNotMakeTheMembersAfterItReadAsNull()
        {
            using (var t = new TestDatabase())
            {
                var oslo = new Town { Name = "Oslo" };
                t.Db.Store(new Club { Name = "a", Crew = new Crew { Members = new[] { new Member { Name = "m1", Home = oslo } } } });
                // Club b's member array starts with a null, and its real member sits second.
                t.Db.Store(new Club { Name = "b", Crew = new Crew { Members = new[] { null, new Member { Name = "m2", Home = oslo } } } });
                var ps = t.Db.CreateParameters();
                ps["home"] = oslo;
                // Club b matches through its second member, so the null first member must not end
                // the walk along the array.
                Assert.Equal(new[] { "a", "b" }, t.Db.ExecuteQuery("select Club where any(Crew.Members.Home) = @home", ps).Cast<Club>().Select(c => c.Name));
                // No club has a null Home in every member: the null member of b must not make m2's
                // Home read as null too.
                Assert.Empty(t.Db.ExecuteQuery("select Club where all(Crew.Members.Home) = null").Cast<Club>());
            }
        }

        [Fact]
        public void AMissingMemberOfAnArrayBehindAReferenceIsPassedOverForTheMembersAfterIt()
        {
            using (var t = new TestDatabase())
            {
                // The null at index 0 must be passed over so the walk still reaches m1 and then m2
                // at index 2.
                t.Db.Store(new Club { Name = "a", Crew = new Crew { Members = new[] { null, new Member { Name = "m1" }, new Member { Name = "m2" } } } });
                t.Db.Store(new Club { Name = "b", Crew = new Crew { Members = new[] { new Member { Name = "m3" } } } });
                // Only club a holds a member named m2; club b's single member is m3.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Club where Crew.Members.Name contains 'm2'").Cast<Club>().Select(c => c.Name));
            }
        }

        [Fact]
        public void AMemberWithAnEmptyOrMissingFieldLeavesTheMembersAfterItInTheSearch()
        {
            using (var t = new TestDatabase())
            {
                var oslo = new Town { Name = "Oslo" };
                // m1 has no Scores, m2 an empty array, and only m3, the last member, has a score
                // (9) and a Home.
                t.Db.Store(new Crew { Members = new[] { new Member { Name = "m1" }, new Member { Name = "m2", Scores = new int[0] }, new Member { Name = "m3", Scores = new[] { 9 }, Home = oslo } } });
                // Each of these three queries can only match by reaching past the two members with
                // nothing to give.
                Assert.Single(t.Db.ExecuteQuery("select Crew where Members.Scores contains 9").Cast<Crew>());
                // The sum is 9 because the missing and the empty Scores add nothing: 0 + 0 + 9.
                Assert.Single(t.Db.ExecuteQuery("select Crew where sum(Members.Scores) = 9").Cast<Crew>());
                Assert.Single(t.Db.ExecuteQuery("select Crew where Members.Home.Name = 'Oslo'").Cast<Crew>());
            }
        }

        [Fact]
        public void MissingMembersOnlyGiveNoValuesOfAnEarlierRow()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Club { Name = "a", Crew = new Crew { Members = new[] { new Member { Name = "m1", Scores = new[] { 6 } } } } });
                // Club b has members that are all null, so it has no Scores values of its own.
                t.Db.Store(new Club { Name = "b", Crew = new Crew { Members = new Member[] { null, null } } });
                // Club b must not pick up the 6 left over from club a's member, which was read
                // just before it.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Club where Crew.Members.Scores contains 6").Cast<Club>().Select(c => c.Name));
                // Only a's single member has one score; b, with no values, must not inherit that
                // length.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Club where len(Crew.Members.Scores) = 1").Cast<Club>().Select(c => c.Name));
            }
        }

        [Fact]
        public void LikeBetweenInAndContainsOnAnArray()
        {
            using (var t = Seed())
            {
                // The pattern '%n' matches names ending in n: Ann and Dan.
                Assert.Equal("Ann Dan", Names(t.Db.ExecuteQuery("select Person where Name like '%n'")));
                // Only Ann's 30 lies between 26 and 35; Cy is 25 and Bob and Dan are 40.
                Assert.Equal("Ann", Names(t.Db.ExecuteQuery("select Person where Age between 26 and 35")));
                // The list order ('Dan', 'Cy') does not set the result order; Cy comes first
                // because it was stored first.
                Assert.Equal("Cy Dan", Names(t.Db.ExecuteQuery("select Person where Name in ('Dan', 'Cy')")));
                // Ann's [1, 2] and Dan's [2, 5] hold 2; Bob's [3] does not and Cy has no array.
                Assert.Equal("Ann Dan", Names(t.Db.ExecuteQuery("select Person where Scores contains 2")));
            }
        }

        [Fact]
        public void NotContainsAnyOnAPlainTextKeepsItsNot()
        {
            using (var t = Seed())
            {
                // On a single string, contains any ('n') matches names holding the letter n: Ann
                // and Dan.
                Assert.Equal("Ann Dan", Names(t.Db.ExecuteQuery("select Person where Name contains any ('n')")));
                // The not gives the exact complement of the line above, Bob and Cy, so it is not
                // dropped when applied to a plain text.
                Assert.Equal("Bob Cy", Names(t.Db.ExecuteQuery("select Person where Name not contains any ('n')")));
            }
        }

        public class Rack
        {
            public string Name;
            public int[] Slots;
        }

        [Fact]
        public void AnArrayComparedWithoutAnyOrAllIsJudgedOnItsOwnRow()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Rack { Name = "a", Slots = new[] { 1, 2, 3 } });
                t.Db.Store(new Rack { Name = "b", Slots = new[] { 4, 5 } });
                t.Db.Store(new Rack { Name = "c", Slots = new[] { 2 } });
                t.Db.Store(new Rack { Name = "d", Slots = new[] { 7, 2 } });
                // Only b holds a 4; racks a, c and d, stored around it, all hold a 2 but no 4, and
                // none of them may match.
                Assert.Equal(new[] { "b" }, t.Db.ExecuteQuery("select Rack where Slots = 4").Cast<Rack>().Select(r => r.Name));
            }
        }

        public class Pair
        {
            public string Name;
            public int[] Left;
            public int[] Right;
        }

        [Fact]
        public void TwoArraysAreEqualOnlyWhenEachHoldsTheOthersMembers()
        {
            using (var t = new TestDatabase())
            {
                // fewer lacks the 3 that Right has and more has a 3 that Right lacks, so neither
                // pair holds each other's members.
                t.Db.Store(new Pair { Name = "fewer", Left = new[] { 1, 2 }, Right = new[] { 1, 2, 3 } });
                t.Db.Store(new Pair { Name = "more", Left = new[] { 1, 2, 3 }, Right = new[] { 1, 2 } });
                // same holds the same members in a different order, which still counts as equal.
                t.Db.Store(new Pair { Name = "same", Left = new[] { 2, 1 }, Right = new[] { 1, 2 } });
                // Equality compares the arrays as sets of members, so order does not matter but
                // any extra member does.
                Assert.Equal(new[] { "same" }, t.Db.ExecuteQuery("select Pair where Left = Right").Cast<Pair>().Select(p => p.Name));
                Assert.Equal(new[] { "fewer", "more" }, t.Db.ExecuteQuery("select Pair where Left <> Right").Cast<Pair>().Select(p => p.Name));
            }
        }

        public class Sheet
        {
            public string Name;
            public int[][] Rows;
        }

        [Fact]
        public void AnEmptyInnerArrayLeavesTheInnerArraysAfterItInTheSearch()
        {
            using (var t = new TestDatabase())
            {
                // Sheet a's first inner array is empty and its values sit in the second; b has an
                // empty array between [5] and [8].
                t.Db.Store(new Sheet { Name = "a", Rows = new[] { new int[0], new[] { 5, 6 } } });
                t.Db.Store(new Sheet { Name = "b", Rows = new[] { new[] { 5 }, new int[0], new[] { 8 } } });
                // Only b holds 8, and it sits behind the empty inner array, so the search must go
                // on past it.
                Assert.Equal(new[] { "b" }, t.Db.ExecuteQuery("select Sheet where Rows contains 8").Cast<Sheet>().Select(s => s.Name));
                // Sheet a sums 0 + 5 + 6 = 11 across its inner arrays, while b sums 5 + 0 + 8 =
                // 13.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Sheet where sum(Rows) = 11").Cast<Sheet>().Select(s => s.Name));
            }
        }

        public class Label
        {
            public string Name;
            public string[] Tags;
        }

        [Fact]
        public void MaxAndMinOfAStringArrayGiveItsLastAndFirstTextInOrder()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Label { Name = "a", Tags = new[] { "pear", "apple", "plum" } });
                t.Db.Store(new Label { Name = "b", Tags = new[] { "fig" } });
                // In text order apple < pear < plum, so a's max is plum; b's only tag, fig, is
                // both its max and its min.
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Label where max(Tags) = 'plum'").Cast<Label>().Select(l => l.Name));
                // a's min is apple, the first text in order, not the first one stored (pear).
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Label where min(Tags) = 'apple'").Cast<Label>().Select(l => l.Name));
            }
        }

        [Fact]
        public void MaxAndMinOfAStringArrayPassOverItsMissingTexts()
        {
            using (var t = new TestDatabase())
            {
                // The null tag is skipped, so max and min come from pear and apple alone.
                t.Db.Store(new Label { Name = "a", Tags = new[] { "pear", null, "apple" } });
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Label where max(Tags) = 'pear'").Cast<Label>().Select(l => l.Name));
                Assert.Equal(new[] { "a" }, t.Db.ExecuteQuery("select Label where min(Tags) = 'apple'").Cast<Label>().Select(l => l.Name));
            }
        }

        [Fact]
        public void MaxOfAMissingTextAndATextIsNullAsMinIs()
        {
            using (var t = new TestDatabase())
            {
                // Label k has no Tags, and the label stored after it has no Name.
                t.Db.Store(new Label { Name = "k" });
                t.Db.Store(new Label { Tags = new[] { "unnamed" } });
                // For k, max('k', 'm') is 'm'; for the nameless label, max(null, 'm') is null, so
                // only k matches.
                Assert.Equal(new[] { "k" }, t.Db.ExecuteQuery("select Label where max(Name, 'm') = 'm'").Cast<Label>().Select(l => l.Name));
                // min('k', 'm') is 'k' for k; the nameless label's min is also null, so it matches
                // neither query.
                Assert.Equal(new[] { "k" }, t.Db.ExecuteQuery("select Label where min(Name, 'm') = 'k'").Cast<Label>().Select(l => l.Name));
            }
        }

        [Fact]
        public void OrderByTwoKeysThenSkipAndTop()
        {
            using (var t = Seed())
            {
                // Bob and Dan tie at 40 and are split by name ascending, then Ann 30 and Cy 25
                // follow.
                Assert.Equal("Bob Dan Ann Cy", Names(t.Db.ExecuteQuery("select Person order by Age desc, Name asc")));
                // A key with no direction sorts ascending, giving the same order as above: Bob Dan
                // Ann Cy. skip 1 drops Bob and top 2 keeps Dan and Ann.
                Assert.Equal("Dan Ann", Names(t.Db.ExecuteQuery("select skip 1 top 2 Person order by Age desc, Name")));
            }
        }

        [Fact]
        public void ParametersOfEveryKindAndDepthReachTheServer()
        {
            using (var t = Seed())
            {
                var ps = t.Db.CreateParameters();
                // A short and a decimal bound, so the parameter values are compared by number and
                // not by type.
                ps["min"] = (short)26;
                ps["max"] = 35m;
                // AddList gives one name that stands for a whole list inside in (...).
                ps.AddList("names", new[] { "Cy", "Ann" });
                // 26 to 35 holds only Ann's 30.
                Assert.Equal("Ann", Names(t.Db.ExecuteQuery("select Person where Age between @min and @max", ps)));
                // The list expands to the two names; the results come in storing order, Ann then
                // Cy.
                Assert.Equal("Ann Cy", Names(t.Db.ExecuteQuery("select Person where Name in (@names)", ps)));

                // depth 0 leaves references out; the default (-1) brings the whole graph
                var ann = (Person)t.Connect().ExecuteScalar("select Person where Age between @min and @max", 0, ps);
                // Ann is stored with Home set to oslo, so the null here comes from the depth-0
                // load.
                Assert.Null(ann.Home);
                // The default depth loads Home, so its Name is readable.
                Assert.Equal("Oslo", ((Person)t.Connect().ExecuteScalar("select Person where Name = 'Ann'")).Home.Name);
            }
        }

        [Fact]
        public void NamedParametersOfSmallNumericTypesCompareByTheirValue()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Reading { Name = "low", Value = 1.25 });
                t.Db.Store(new Reading { Name = "mid", Value = 150 });
                t.Db.Store(new Reading { Name = "high", Value = 400 });
                var ps = t.Db.CreateParameters();
                // 1.5f is exact in float, so only low's 1.25 is below it.
                ps["f"] = 1.5f;
                // The byte 100 and the uint 300 bound the range, which holds only mid's 150.
                ps["b"] = (byte)100;
                ps["u"] = 300u;
                Assert.Equal(new[] { "low" }, t.Db.ExecuteQuery("select Reading where Value < @f", ps).Cast<Reading>().Select(r => r.Name));
                Assert.Equal(new[] { "mid" }, t.Db.ExecuteQuery("select Reading where Value between @b and @u", ps).Cast<Reading>().Select(r => r.Name));
            }
        }

        [Fact]
        public void LinqGivesTheObjectsOfTheQueryTextItBuilds()
        {
            using (var t = Seed())
            {
                // Age > 26 keeps Ann 30, Bob 40 and Dan 40; Age descending then Name gives Bob,
                // Dan, Ann.
                var linq = t.Db.Query<Person>().Where(p => p.Age > 26).OrderByDescending(p => p.Age).ThenBy(p => p.Name).ToList();
                // The query text names the full type and matches the Where, OrderByDescending and
                // ThenBy above.
                var text = t.Db.ExecuteQuery("SELECT Zentarix.Tests.Person WHERE Age > 26 ORDER BY Age DESC, Name").Cast<Person>();
                Assert.Equal(text, linq);
                Assert.Equal("Bob Dan Ann", Names(linq));
            }
        }

        [Fact]
        public void SelectXProjectsTheObjectsOfTheSourceQuery()
        {
            using (var t = Seed())
            {
                // Age > 26 keeps Ann, Bob and Dan; Name descending gives Dan, Bob, Ann; Take(2)
                // keeps Dan and Bob, and each is then formatted as Name:Age.
                var projected = t.Db.Query<Person>().Where(p => p.Age > 26).OrderByDescending(p => p.Name).Take(2).SelectX(p => p.Name + ":" + p.Age);
                Assert.Equal(new[] { "Dan:40", "Bob:40" }, projected.ToList());
            }
        }

        public class Shelf
        {
            public string Room;
            public int Number;
        }

        [Fact]
        public void ObjectsOfANestedClassComeBackFromAQuery()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Shelf { Room = "Hall", Number = 1 });
                t.Db.Store(new Shelf { Room = "Attic", Number = 2 });
                // A nested class is named by its outer class and its own name joined with dots;
                // Number descending puts Attic (2) before Hall (1).
                var shelves = t.Connect().ExecuteQuery("select Zentarix.Tests.QueryTests.Shelf order by Number desc").Cast<Shelf>();
                Assert.Equal(new[] { "Attic", "Hall" }, shelves.Select(s => s.Room));
            }
        }

        [Fact]
        public void QueryMistakesComeBackWithTheServersMessages()
        {
            using (var t = Seed())
            {
                // The message must equal the Text resource formatted with the broken condition
                // "Age >" exactly.
                Assert.Equal(string.Format(Text.SyntaxOf0IsCorrupted, "Age >"),
                    Assert.ThrowsAny<ZentarixException>(() => t.Db.ExecuteScalar("select Person where Age >")).Message);
                // An unknown type name gives the not-found message with that name in it.
                Assert.Equal(string.Format(Text.CouldnTFindRequestedType0, "Nobody"),
                    Assert.ThrowsAny<ZentarixException>(() => t.Db.ExecuteScalar("select Nobody")).Message);
                // A query with join gives the fixed join message, with nothing formatted into it.
                Assert.Equal(Text.JOINNotSupported,
                    Assert.ThrowsAny<ZentarixException>(() => t.Db.ExecuteScalar("select p, c from Person p join City c on p.Home = c.$ID")).Message);
            }
        }
    }
}
