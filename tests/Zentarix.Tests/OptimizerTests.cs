using System.Linq;
using Xunit;
using Zentarix.Client;

namespace Zentarix.Tests
{
    public class Reading
    {
        public string Name;
        public double Value;
    }

    public class OptimizerTests
    {
        [Fact]
        public void NamedParametersOfSmallNumericTypesCompareByTheirValue()
        {
            using (var t = new TestDatabase())
            {
                t.Db.Store(new Reading { Name = "low", Value = 1.25 });
                t.Db.Store(new Reading { Name = "mid", Value = 150 });
                t.Db.Store(new Reading { Name = "high", Value = 400 });
                var ps = t.Db.CreateParameters();
                ps["f"] = 1.5f;
                ps["b"] = (byte)100;
                ps["u"] = 300u;
                Assert.Equal(new[] { "low" }, t.Db.ExecuteQuery("select Reading where Value < @f", ps).Cast<Reading>().Select(r => r.Name));
                Assert.Equal(new[] { "mid" }, t.Db.ExecuteQuery("select Reading where Value between @b and @u", ps).Cast<Reading>().Select(r => r.Name));
            }
        }
    }
}
