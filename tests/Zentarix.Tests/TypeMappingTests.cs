/*
 * Round-trip tests for the client's storage. One test stores an object holding every supported
 * field type, reads it back through a new connection and compares each field, then queries on
 * indexed fields. The other two check LIKE patterns against stored names and check that LEN counts
 * every element of a two-dimensional array.
 */
using System;
using System.Linq;
using Xunit;
using Zentarix.Client;

namespace Zentarix.Tests
{
    public enum Colour : short { Red = 1, Blue = 7 }

    public class AllTypes
    {
        [Index] public int I;
        public uint UI;
        [Index] public long L;
        public ulong UL;
        [Index] public short S;
        public ushort US;
        public byte B;
        public sbyte SB;
        public bool Flag;
        [Index] public double D;
        public float F;
        public decimal M;
        [Index] public DateTime When;
        [Index] public Guid Id;
        [Index] public string Text;
        public Colour Colour;
    }

    public class Shelf
    {
        public City[,] Boxes;
    }

    public class TypeMappingTests
    {
        /// <summary>
        /// Each .NET field type is sent under a DBTypes code that the server's table layout and
        /// index creation read back as that same type.
        /// </summary>
        [Fact]
        public void EveryFieldTypeComesBackAsStored()
        {
            // Several values lie outside narrower types: UI exceeds int.MaxValue, UL exceeds
            // long.MaxValue, L is below int.MinValue, US exceeds short.MaxValue, and the date is a
            // leap day.
            var stored = new AllTypes
            {
                I = -5, UI = 4000000000, L = -9000000000, UL = 18000000000000000000, S = -300, US = 60000,
                B = 250, SB = -100, Flag = true, D = 2.5, F = 1.25f, M = 12.345m,
                When = new DateTime(2020, 2, 29, 13, 14, 15), Id = Guid.NewGuid(), Text = "hello", Colour = Colour.Blue
            };
            using (var t = new TestDatabase())
            {
                t.Db.Store(stored);
                // Single also asserts that exactly one AllTypes object was stored.
                var back = t.Connect().Get<AllTypes>().Single();
                foreach (var field in typeof(AllTypes).GetFields())
                    Assert.Equal(field.GetValue(stored), field.GetValue(back));

                var db = t.Connect();
                // Assert.Same on the runtime type checks that the scalar is an AllTypes instance,
                // not merely non-null.
                Assert.Same(typeof(AllTypes), db.ExecuteScalar("select AllTypes where L = -9000000000 and S = -300").GetType());
                Assert.NotNull(db.ExecuteScalar("select AllTypes where Text = 'hello' and I = -5"));
                // D was stored as 2.5, so D > 3 matches nothing and the scalar is null.
                Assert.Null(db.ExecuteScalar("select AllTypes where D > 3"));
            }
        }

        [Fact]
        public void LikeMatchesTheWholeTextAndAnUnderscoreIsOneCharacter()
        {
            using (var t = new TestDatabase())
            {
                foreach (var name in new[] { "Ann", "Anna", "Dan" })
                    t.Db.Store(new Person { Name = name });
                // Names are joined in returned order, so the expected strings assume storage
                // order.
                Func<string, string> like = p => string.Join(" ", t.Db.ExecuteQuery("select Person where Name like '" + p + "'").Cast<Person>().Select(x => x.Name));
                Assert.Equal("Ann", like("Ann"));
                // "%n" matches Ann and Dan but not Anna, because the whole text must end in n.
                Assert.Equal("Ann Dan", like("%n"));
                // "Ann_" needs exactly one character after Ann, so Ann itself is excluded.
                Assert.Equal("Anna", like("Ann_"));
                Assert.Equal("Ann Anna", like("A%"));
            }
        }

        [Fact]
        public void ATwoDimensionalArrayOfObjectsCountsEveryElement()
        {
            var c = new City { Name = "Oslo" };
            using (var t = new TestDatabase())
            {
                // 3 rows of 4 give 12 elements, all the same City reference.
                t.Db.Store(new Shelf { Boxes = new[,] { { c, c, c, c }, { c, c, c, c }, { c, c, c, c } } });
                Assert.NotNull(t.Db.ExecuteScalar("select Shelf where LEN(Boxes) = 12"));
            }
        }
    }
}
