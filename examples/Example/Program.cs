using System;
using System.Linq;
using Zentarix.Client;

namespace Example
{
    public class City
    {
        public string Name;
    }

    public class Person
    {
        public string Name;
        public int Age;
        public City Home;
    }

    /// <summary>
    /// Connects to a running Zentarix server, creates a database, registers a class, stores
    /// objects and prints what a query returns. The first argument is the server (host:port).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "localhost:43962";
            DB db = new DB("server=" + server);
            if (db.GetDbList().Contains("example"))
            {
                db.DeleteDatabase("example", true);
            }
            db.CreateDatabase("example");
            db.OpenDatabase("example");

            db.RegisterType(typeof(Person));
            City oslo = new City { Name = "Oslo" };
            db.Store(new Person { Name = "Ann", Age = 31, Home = oslo });
            db.Store(new Person { Name = "Bob", Age = 25, Home = oslo });
            db.Store(new Person { Name = "Eve", Age = 42, Home = new City { Name = "Rome" } });

            foreach (Person p in db.ExecuteQuery("select Person where Age > 30 order by Name"))
            {
                Console.WriteLine("{0}, {1}, {2}", p.Name, p.Age, p.Home.Name);
            }
        }
    }
}
