using System.Globalization;
using System.Linq;
using System.Threading;
using PRISAREN.Mcp.Abstractions;
using Xunit;

namespace PRISAREN.Mcp.Abstractions.Tests
{
    public class PrisarenValueTests
    {
        [Fact]
        public void EqualityIsByKindAndValue()
        {
            Assert.Equal(PrisarenValue.FromInt64(7), PrisarenValue.FromInt64(7));
            Assert.Equal(PrisarenValue.FromInt64(7).GetHashCode(), PrisarenValue.FromInt64(7).GetHashCode());
            Assert.Equal(PrisarenValue.FromString("a"), PrisarenValue.FromString(new string('a', 1)));
            Assert.Equal(PrisarenValue.Null, default(PrisarenValue));
            Assert.True((new PrisarenValue[1])[0].IsNull);

            // The same number in another kind is another value.
            Assert.NotEqual(PrisarenValue.FromInt64(1), PrisarenValue.FromDouble(1));
            Assert.NotEqual(PrisarenValue.FromInt64(1), PrisarenValue.FromUInt64(1));
            Assert.NotEqual(PrisarenValue.FromInt64(1), PrisarenValue.FromBool(true));
            Assert.NotEqual(PrisarenValue.FromInt64(7), PrisarenValue.FromString("7"));
            Assert.NotEqual(PrisarenValue.FromInt64(0), PrisarenValue.Null);
            Assert.NotEqual(PrisarenValue.Null, PrisarenValue.Absent);

            // Both spellings of a kind name the kind the factory gives.
            Assert.Equal(PrisarenValueKind.Int64, PrisarenValue.FromInt64(1).Kind);
            Assert.Equal(PrisarenValueKind.Int, PrisarenValue.FromInt64(1).Kind);
            Assert.Equal(PrisarenValueKind.UnsignedInteger, PrisarenValue.FromUInt64(1).Kind);
            Assert.Equal(PrisarenValueKind.Float, PrisarenValue.FromDouble(1).Kind);
            Assert.Equal(PrisarenValueKind.Bool, PrisarenValue.FromBool(true).Kind);
            Assert.Equal(PrisarenValueKind.String, PrisarenValue.FromString("x").Kind);
            Assert.Equal(PrisarenOperationKind.Update, PrisarenOperationKind.UpdateField);
        }

        [Fact]
        public void ToStringIgnoresTheCurrentCulture()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
                var keys = new[] { PrisarenValue.FromInt64(7), PrisarenValue.FromInt64(0), PrisarenValue.FromString("2") };
                Assert.Equal("task_award_items:7/0/2", "task_award_items:" + string.Join("/", keys.Select(k => k.ToString())));
                Assert.Equal("1.5", PrisarenValue.FromDouble(1.5).ToString());
                Assert.Equal("-1234567", PrisarenValue.FromInt64(-1234567).ToString());
                Assert.Equal("18446744073709551615", PrisarenValue.FromUInt64(ulong.MaxValue).ToString());
                Assert.Equal("2.50", PrisarenValue.FromDecimal(2.50m).ToString());
                Assert.Equal("true", PrisarenValue.FromBool(true).ToString());
                Assert.Equal("NULL", PrisarenValue.Null.ToString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void AccessorOfAnotherKindThrows()
        {
            Assert.Throws<System.InvalidOperationException>(() => PrisarenValue.FromDouble(1).AsInt64);
            Assert.Throws<System.InvalidOperationException>(() => PrisarenValue.Null.AsString);
        }
    }
}
