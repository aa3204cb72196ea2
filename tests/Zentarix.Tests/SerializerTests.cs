/*
 * Checks that an object graph survives the client's own serializing round trip, with no real
 * server behind it. FakeServer is a RealProxy for IClientInterface that DB calls in place of a
 * connection: Insert keeps the fixed and variable record bytes, gives each record a uid and writes
 * child uids into their parents, and remembers the first record as the query root. ExecuteQuery
 * records its text and returns that root, GetRecords hands back every stored record, and
 * GetTypeNameForUid maps a uid's type bits back to a stored type name. Store must therefore come
 * before ExecuteQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Xunit;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;

namespace Ns
{
    /// <summary>
    /// A mix of field kinds: int, double, enum, string, int array and a reference to another
    /// object.
    /// </summary>
    public class Customer
    {
        public int Age;
        public double Score;
        public DayOfWeek Day;
        public string Name;
        public int[] Codes;
        public Address Home;
    }

    public class Address
    {
        public string City;
        public long Zip;
    }
}

namespace Zentarix.Tests
{
    /// <summary>
    /// Stands in for the server behind DB.serverConn: keeps inserted records, giving uids and
    /// resolving references the way the server's Database.Insert does, and records query texts.
    /// </summary>
    class FakeServer : RealProxy
    {
        /// <summary>
        /// The text of the last ExecuteQuery call.
        /// </summary>
        internal string Query;
        /// <summary>
        /// Root uids from the last Insert, returned as the result of every query.
        /// </summary>
        long[] roots;
        /// <summary>
        /// Records in insertion order: the record with low uid bits n sits at index n - 1.
        /// </summary>
        readonly List<byte[]> fixedRecs = new List<byte[]>();
        readonly List<byte[][]> varRecs = new List<byte[][]>();
        /// <summary>
        /// Type names in order of arrival; type bits t map to index t - 2.
        /// </summary>
        readonly List<string> types = new List<string>();

        internal FakeServer() : base(typeof(IClientInterface)) { }

        /// <summary>
        /// Each call builds a fresh DB, but all of them talk to this one proxy, so what one stores
        /// another can query.
        /// </summary>
        internal DB Client() { return new DB { serverConn = (IClientInterface)GetTransparentProxy() }; }

        /// <summary>
        /// Dispatches on the method name and reads arguments by their position in the
        /// IClientInterface call; any other method returns null.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object[] a = call.Args;
            object ret = null;
            switch (call.MethodName)
            {
                case "Insert": ret = Insert((byte[][])a[3], (byte[][][])a[4], (int[])a[5], (int[])a[6], (ClientTypeInfo[])a[7]); break;
                case "ExecuteQuery": Query = (string)a[2]; ret = roots; break;
                // All records are returned, whatever was asked for, through the out slots a[4] and
                // a[5], and the count is the return value.
                case "GetRecords": a[4] = fixedRecs.ToArray(); a[5] = varRecs.ToArray(); ret = fixedRecs.Count; break;
                // The uid's bits above 40 hold the type; subtracting 2 undoes the offset added in
                // Insert, so bits 2 give types[0].
                case "GetTypeNameForUid": ret = types[(int)((long)a[2] >> 40) - 2]; break;
            }
            // Passing the argument array back lets out parameters such as those set for GetRecords
            // reach the caller.
            return new ReturnMessage(ret, a, a.Length, call.LogicalCallContext, call);
        }

        long[] Insert(byte[][] f, byte[][][] v, int[] typeMap, int[] objMap, ClientTypeInfo[] infos)
        {
            types.AddRange(infos.Select(i => i.TypeName));
            // One uid per fixed record in this call.
            long[] uids = new long[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                // type bits 1 mark self-contained records (arrays, strings, simple values)
                uids[i] = (typeMap[i] < 0 ? 1L : typeMap[i] + 2) << 40 | (long)(fixedRecs.Count + i + 1);
                // The record's own uid goes into its first 8 bytes.
                Utils.CastToBytes(uids[i], f[i], 0);
                // A map entry of -2 also gets the SimpleArray loose type written at byte 16.
                if (typeMap[i] == -2)
                    Utils.CastToBytes((int)LooseTypes.SimpleArray, f[i], 16);
            }
            // map entries: parent, var part (-1: fixed record), offset, child
            for (int m = 0; m < objMap.Length; m += 4)
                Utils.CastToBytes(uids[objMap[m + 3]], objMap[m + 1] < 0 ? f[objMap[m]] : v[objMap[m]][objMap[m + 1]], objMap[m + 2]);
            fixedRecs.AddRange(f);
            varRecs.AddRange(v);
            // The first record of the call is the stored object itself, and the next query returns
            // it.
            roots = new[] { uids[0] };
            return uids;
        }
    }

    public class SerializerTests
    {
        [Fact]
        public void ObjectGraphComesBackFromStoreAndQueryUnchanged()
        {
            var server = new FakeServer();
            var c = new Ns.Customer { Age = 41, Score = 2.5, Day = DayOfWeek.Friday, Name = "Ann", Codes = new[] { 3, 1, 4 }, Home = new Ns.Address { City = "Oslo", Zip = 7 } };
            server.Client().Store(c);

            // Single checks that the query gives back exactly one object, the root of the stored
            // graph.
            var back = (Ns.Customer)server.Client().ExecuteQuery("SELECT Ns.Customer").Cast<object>().Single();

            // The result is a new instance rebuilt from the bytes.
            Assert.NotSame(c, back);
            // Zip is a long, so it must come back as 7L for the boxed values to be equal.
            Assert.Equal(new object[] { 41, 2.5, DayOfWeek.Friday, "Ann", "Oslo", 7L }, new object[] { back.Age, back.Score, back.Day, back.Name, back.Home.City, back.Home.Zip });
            Assert.Equal(c.Codes, back.Codes);
        }
    }
}
