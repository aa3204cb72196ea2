/*
 * Runs database round trips against an in-process server reached with server=(local). TestDatabase
 * gives each test a database under a fresh name and deletes it on Dispose, so tests share no
 * stored data. The tests cover listing and opening a database, a registration seen through another
 * connection, and objects loading back with their shared references and arrays.
 */
using System;
using System.Linq;
using Xunit;
using Zentarix.Client;

namespace Zentarix.Tests
{
    public class City
    {
        public string Name;
    }

    public class Person
    {
        public string Name;
        public int Age;
        /// <summary>
        /// Only Email carries the Index attribute, so the round trip covers an indexed field
        /// alongside plain ones.
        /// </summary>
        [Index]
        public string Email;
        public City Home;
        public int[] Scores;
    }

    /// <summary>
    /// A database of its own, created in the in-process server and deleted afterwards.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the leading "t" makes the name
        /// start with a letter.
        /// </summary>
        public readonly string Name = "t" + Guid.NewGuid().ToString("N");
        public readonly DB Db;

        public TestDatabase()
        {
            Db = new DB("server=(local)");
            Db.CreateDatabase(Name);
            Db.OpenDatabase(Name);
        }

        public DB Connect()
        {
            return new DB("server=(local);database=" + Name);
        }

        public void Dispose()
        {
            Db.DeleteDatabase(Name, true);
        }
    }

    public class DatabaseTests
    {
        [Fact]
        public void CreatedDatabaseOpensByConnectionString()
        {
            using (var t = new TestDatabase())
            {
                Assert.Contains(t.Name, t.Db.GetDbList());
                var db = t.Connect();
                Assert.True(db.IsOpen);
            }
        }

        [Fact]
        public void CloseOnAServerSideInstanceLeavesTheServersDatabaseOpen()
        {
            using (var t = new TestDatabase())
            {
                // This DB shares t.Db's connection ID and current database. Closing it must leave
                // the database open for t.Db, which still registers a type afterwards.
                new DB(t.Db.serverConn, t.Db.connectionID, t.Db.currentDb).Close();
                t.Db.RegisterType(typeof(City));
                Assert.True(t.Connect().IsTypeRegistered(typeof(City)));
            }
        }

        [Fact]
        public void StoredObjectsLoadBackFieldByField()
        {
            using (var t = new TestDatabase())
            {
                t.Db.RegisterType(typeof(Person));
                var city = new City { Name = "Oslo" };
                t.Db.Store(new Person { Name = "Ann", Age = 31, Email = "ann@x", Home = city, Scores = new[] { 1, 2 } });
                t.Db.Store(new Person { Name = "Bob", Age = 25, Email = "bob@x", Home = city });

                // A new connection reads the objects back instead of reusing the instances just
                // stored.
                var people = t.Connect().Get<Person>().OrderBy(p => p.Name).ToArray();

                Assert.Equal(new[] { "Ann", "Bob" }, people.Select(p => p.Name));
                Assert.Equal(new[] { 31, 25 }, people.Select(p => p.Age));
                Assert.Equal(new[] { "ann@x", "bob@x" }, people.Select(p => p.Email));

                // Get<T> leaves references unfilled; a query brings the graph.
                people = t.Connect().ExecuteQuery("select Person order by Name").Cast<Person>().ToArray();
                Assert.Equal("Oslo", people[0].Home.Name);
                // Both people were stored with the same City instance, and the query gives both of
                // them one shared City object.
                Assert.Same(people[0].Home, people[1].Home);
                Assert.Equal(new[] { 1, 2 }, people[0].Scores);
                // Bob was stored without Scores and comes back with null, not an empty array.
                Assert.Null(people[1].Scores);
            }
        }
    }
}
