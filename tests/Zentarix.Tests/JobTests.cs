/*
 * Integration tests that drive a local server through the client DB class. They create, open,
 * close, delete, back up, restore and compact databases, and check class registration, refusal of
 * a changed class, and storing, updating and deleting objects. The first four tests build uniquely
 * named databases by hand and delete them with DeleteDatabase at the end; the rest work inside a
 * TestDatabase disposed by using. Results are mostly read back through a second connection (a new
 * DB with database= or Connect), so they come from the server and not from the instance that
 * stored them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;
using Zentarix.Client;
using ServerText = Zentarix.LogicalTable.Text;

namespace Zentarix.Tests
{
    /// <summary>
    /// After is declared after V, so the restore test checks that the field following a Guid is
    /// read back intact, not only the Guid.
    /// </summary>
    public class GuidHolder
    {
        public Guid V;
        public int After;
    }

    public class JobTests
    {
        [Fact]
        public void DatabaseClosesAndIsDeletedWhileOpen()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets a fresh name
            // made only of letters and digits.
            string name = "j" + Guid.NewGuid().ToString("N");
            var db = new DB("server=(local)");
            db.CreateDatabase(name);
            // The first element of the DatabasePath property is the server's database folder; each
            // database is the file name plus .eq there, which lets the test check the file
            // directly.
            string file = Path.Combine(db.GetProperty(Property.DatabasePath)[0], name + ".eq");
            Assert.True(File.Exists(file));
            db.OpenDatabase(name);
            // The second database is opened while db is still open, so the Close below happens
            // with a later database alive.
            using (var later = new TestDatabase())
            {
                db.Close();
                Assert.False(db.IsOpen);
                // Closing one database leaves the others opened after it where they were.
                later.Db.RegisterType(typeof(City));
                Assert.True(later.Connect().IsTypeRegistered(typeof(City)));
            }

            // Close only closes: the database is still on the server, and a new connection naming
            // it opens it.
            Assert.True(new DB("server=(local);database=" + name).IsOpen);
            // Deleting removes both the .eq file checked earlier and the name from GetDbList.
            db.DeleteDatabase(name, true);
            Assert.False(File.Exists(file));
            Assert.DoesNotContain(name, db.GetDbList());
        }

        [Fact]
        public void UnknownDatabaseIsRefused()
        {
            // Opening an unknown database fails in the constructor itself, with the same message
            // as a failed connection.
            var e = Assert.Throws<ZentarixException>(() => new DB("server=(local);database=nosuchdb"));
            // With an empty third argument, only the start of the message is compared, so any text
            // after it is not checked.
            Assert.StartsWith(string.Format(Common.Text.TheConnectionToTheServer0OnThePort1CannotBeEstablished2, "(local)", 43962, ""), e.Message);
        }

        [Fact]
        public void DatabaseThatFailedToOpenOpensOnceItsFileIsSound()
        {
            string name = "f" + Guid.NewGuid().ToString("N");
            var db = new DB("server=(local)");
            // A storage file without the database's tables.
            string file = Path.Combine(db.GetProperty(Property.DatabasePath)[0], name + ".eq");
            // The file exists at the path the database would use, so the open below finds a file
            // that holds no database.
            FileSystem.SystemStorage.Storage.CreateStorage(file, 4096, true);
            Assert.Throws<ZentarixException>(() => new DB("server=(local);database=" + name));

            // The bad file is removed before CreateDatabase writes a proper database under the
            // same name; the failed open must not have left anything that blocks this.
            File.Delete(file);
            db.CreateDatabase(name);
            var opened = new DB("server=(local);database=" + name);
            opened.Store(new City { Name = "Oslo" });
            // Storing and reading through the same instance shows that the database is usable, not
            // just openable.
            Assert.Equal("Oslo", opened.Get<City>().Single().Name);
            db.DeleteDatabase(name, true);
        }

        [Fact]
        public void InMemoryDatabaseReachesDiskOnlyWithPersist()
        {
            string name = "m" + Guid.NewGuid().ToString("N");
            var db = new DB("server=(local);options=INMEMORY");
            db.CreateDatabase(name);
            db.OpenDatabase(name);
            db.Store(new City { Name = "Oslo" });
            // A second connection sees the stored city, yet GetDbList does not list the in-memory
            // database.
            Assert.Equal("Oslo", new DB("server=(local);database=" + name).Get<City>().Single().Name);
            Assert.DoesNotContain(name, db.GetDbList());
            db.DeleteDatabase(name, true);

            // With PERSIST added, a connection opened after Close still reads Rome, so Close has
            // written the data out.
            db = new DB("server=(local);options=INMEMORY,PERSIST");
            db.CreateDatabase(name);
            db.OpenDatabase(name);
            db.Store(new City { Name = "Rome" });
            db.Close();
            Assert.Equal("Rome", new DB("server=(local);database=" + name).Get<City>().Single().Name);
            db.DeleteDatabase(name, true);
        }

        [Fact]
        public void ClassesRegisterDescribeAndUnregister()
        {
            using (var t = new TestDatabase())
            {
                // Registering Person also registers City, the type of its Home field, and the next
                // assertion relies on that.
                t.Db.RegisterType(typeof(Person));
                Assert.True(t.Db.IsTypeRegistered(typeof(City)));
                t.Db.Store(new Person { Name = "Ann" });

                var info = t.Db.GetTypeInfo(typeof(Person).FullName);
                Assert.Equal(1, info.ObjectsCount);
                // Names and types are zipped and then sorted ordinally, so the check does not
                // depend on the order the server reports fields in.
                var fields = info.FieldNames.Zip(info.FieldTypes, (n, ty) => n + ":" + ty).OrderBy(f => f, StringComparer.Ordinal);
                // $ID is a field the database adds; the reference Home is reported as long and the
                // array Scores by its element type, int.
                Assert.Equal(new[] { "$ID:long", "Age:int", "Email:string", "Home:long", "Name:string", "Scores:int" }, fields);

                t.Db.UnregisterType(typeof(Person));
                Assert.False(t.Db.IsTypeRegistered(typeof(Person)));
            }
        }

        [Fact]
        public void ChangedClassIsRefused()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new City { Name = "Oslo" });
                // A class of the same name whose Name is an int.
                TypeBuilder tb = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Changed"), AssemblyBuilderAccess.Run)
                    .DefineDynamicModule("Changed").DefineType(typeof(City).FullName, TypeAttributes.Public);
                tb.DefineField("Name", typeof(int), FieldAttributes.Public);
                object changed = Activator.CreateInstance(tb.CreateType());

                // The store must fail because the server already holds City with a string Name.
                var e = Assert.Throws<ZentarixException>(() => t.Db.Store(changed));
                Assert.Equal(string.Format(ServerText.DefinitionInDatabaseIsDifferentToOneOnTheClient, typeof(City).FullName), e.Message);
            }
        }

        [Fact]
        public void StoreUpdatesAndDeletesObjects()
        {
            using (var t = new TestDatabase())
            {
                var ann = new Person { Name = "Ann", Home = new City { Name = "Oslo" } };
                // Store returns the object's uid; storing the same instance again returns that
                // uid, so the second store updates the object.
                long uid = t.Db.Store(ann);
                Assert.Equal(uid, t.Db.GetUid(ann));
                ann.Age = 32;
                Assert.Equal(uid, t.Db.Store(ann));
                var bob = new Person { Name = "Bob", Home = new City { Name = "Rome" } };
                t.Db.Store(bob);
                Person loaded = t.Connect().Get<Person>().Single(p => p.Name == "Ann");
                Assert.Equal(32, loaded.Age);
                // Read through a new connection, Home comes back null, so this Get does not load
                // the referenced City with the Person.
                Assert.Null(loaded.Home);

                t.Db.Delete(ann);
                // DeleteAll also removes the City that bob refers to, while Delete on ann leaves
                // Oslo, as the last assertion shows.
                t.Db.DeleteAll(bob);
                Assert.Empty(t.Connect().Get<Person>());
                Assert.Equal(new[] { "Oslo" }, t.Connect().Get<City>().Select(c => c.Name));
            }
        }

        [Fact]
        public void BackupRestoresIntoEmptyDatabaseAndCompactKeepsItUsable()
        {
            using (var source = new TestDatabase())
            using (var target = new TestDatabase())
            {
                long uid = source.Db.Store(new Person { Name = "Ann", Home = new City { Name = "Oslo" }, Scores = new[] { 1, 2 } });
                // The backup is a database named after the source plus b; it is deleted in finally
                // so a failed assertion does not leave it behind.
                string backup = source.Name + "b";
                source.Db.Backup(backup);
                try
                {
                    target.Db.Restore(backup);
                    // A second restore into the now filled target is refused with the
                    // must-be-empty message.
                    var e = Assert.Throws<ZentarixException>(() => target.Db.Restore(backup));
                    Assert.Equal(ServerText.DatabaseForRestoreOperationMustBeEmpty, e.Message);

                    // Compacting and then storing another City check that the restored database
                    // still accepts writes.
                    target.Db.Compact();
                    target.Db.Store(new City { Name = "Rome" });
                    DB db = target.Connect();
                    Person ann = db.ExecuteQuery("select Person").Cast<Person>().Single();
                    // The source uid, the referenced City and the int array all survive backup and
                    // restore.
                    Assert.Equal(uid, db.GetUid(ann));
                    Assert.Equal("Oslo", ann.Home.Name);
                    Assert.Equal(new[] { 1, 2 }, ann.Scores);
                    Assert.Equal(new[] { "Oslo", "Rome" }, db.Get<City>().Select(c => c.Name).OrderBy(n => n));
                }
                finally
                {
                    source.Db.DeleteDatabase(backup, true);
                }
            }
        }

        [Fact]
        public void BackupRestoresAGuidAndTheFieldAfterIt()
        {
            using (var source = new TestDatabase())
            using (var target = new TestDatabase())
            {
                var stored = new GuidHolder { V = Guid.NewGuid(), After = 77 };
                source.Db.Store(stored);
                string backup = source.Name + "b";
                source.Db.Backup(backup);
                try
                {
                    target.Db.Restore(backup);
                    // The query names the type by its short name and runs on a fresh connection to
                    // the target.
                    GuidHolder restored = target.Connect().ExecuteQuery("select GuidHolder").Cast<GuidHolder>().Single();
                    Assert.Equal(stored.V, restored.V);
                    Assert.Equal(77, restored.After);
                }
                finally
                {
                    source.Db.DeleteDatabase(backup, true);
                }
            }
        }
    }
}
