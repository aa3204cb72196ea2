/*
 * Checks that the DB constructor rejects malformed connection strings, each with its own resource
 * message.
 */
using System;
using Xunit;
using Zentarix.Client;

namespace Zentarix.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void UnknownKeyIsRejectedBeforeConnecting()
        {
            var e = Assert.Throws<ZentarixException>(() => new DB("server=localhost;colour=red"));
            // The message ends with the unknown key followed by a period, here "colour.".
            Assert.Equal(Zentarix.Common.Text.TheConnectionStringHasAnUnexpectedParameter + "colour.", e.Message);
        }

        [Fact]
        public void PartWithoutExactlyOneEqualsIsRejected()
        {
            // Each ';'-separated part needs exactly one '='. "database=a=b" has two, and
            // "database" has none.
            var e = Assert.Throws<ZentarixException>(() => new DB("server=localhost;database=a=b"));
            Assert.Equal(Zentarix.Common.Text.TheConnectionStringHasInvalidSyntax, e.Message);
            e = Assert.Throws<ZentarixException>(() => new DB("server=localhost;database"));
            Assert.Equal(Zentarix.Common.Text.TheConnectionStringHasInvalidSyntax, e.Message);
        }

        [Fact]
        public void NonNumericPortIsRejected()
        {
            // A port written after ':' must be numeric; "abc" is reported as a badly given server
            // name.
            var e = Assert.Throws<ZentarixException>(() => new DB("server=localhost:abc"));
            Assert.Equal(Zentarix.Common.Text.TheConnectionStringHasIncorrectlySpecifiedServerName, e.Message);
        }
    }
}
