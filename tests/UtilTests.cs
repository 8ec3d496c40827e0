/*
 * These tests cover the EzDotNetUtil helpers and SipAddressWrapper parsing. Each log line is
 * tagged with the item's hash code, and nested AggregateExceptions are flattened in order. The
 * wait helpers throw TimeoutException on timeout alone. Only the sip scheme parses, with the
 * scheme added when the text has none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EzDotNetUtil.Logging;
using EzDotNetUtil.Threading;
using UcmaClient;
using Xunit;

namespace Tests
{
    public class UtilTests
    {
        [Fact]
        public void EachLogLineCarriesTheItemsIdentifier()
        {
            var output = new CapturingLogger();
            var item = new object();
            var logger = new IdentifierAppendingLogger<object>(output, item);

            logger.Debug("Started.");
            logger.DebugFormat("Tone {0} received.", 3);

            // The identifier is the item's GetHashCode in square brackets, placed before each
            // message, including formatted ones.
            Assert.Contains(string.Format("[{0}] Started.", item.GetHashCode()), output.Output);
            Assert.Contains(string.Format("[{0}] Tone 3 received.", item.GetHashCode()), output.Output);
        }

        [Fact]
        public void AggregatesAreFlattenedInOrder()
        {
            var exception = new AggregateException(
                new Exception("A"),
                new AggregateException(new Exception("B"), new Exception("C")));
            var output = new CapturingLogger();

            exception.LogAggregated(output);

            // Flattening is depth first, so A comes before B and C from the nested aggregate,
            // joined by "; ". An aggregate with no inner exceptions gives an empty string.
            Assert.Equal("A; B; C", exception.GetAggregatedMessage());
            Assert.Equal("", new AggregateException().GetAggregatedMessage());
            Assert.Matches("(?s)A.*B.*C", output.Output);
            // Only the inner messages are logged, not the aggregate's own generic wrapper message.
            Assert.DoesNotContain("One or more errors", output.Output);
        }

        [Fact]
        public void WaitsFailOnTimeoutOnly()
        {
            var never = new TaskCompletionSource<int>().Task;

            Assert.Equal(7, Task.FromResult(7).GetResultWithExceptionOnTimeout("done", 50));
            Assert.Equal("Operation 'never' has timed out.",
                Assert.Throws<TimeoutException>(() => never.GetResultWithExceptionOnTimeout("never", 50)).Message);
            // A task that faults before the timeout surfaces as an AggregateException, not a
            // TimeoutException.
            Assert.Throws<AggregateException>(() => Task.FromException(new Exception("F")).WaitWithExceptionOnTimeout("faulted", 50));
            new ManualResetEvent(true).WaitOneWithExceptionOnTimeout("signaled", 50);
            Assert.Throws<TimeoutException>(() => new ManualResetEvent(false).WaitOneWithExceptionOnTimeout("unsignaled", 50));
        }

        [Theory]
        [InlineData("bob@example.com", true, "sip:bob@example.com")]
        [InlineData("SIP:bob@example.com:5061;transport=tls?subject=hi", true, "sip:bob@example.com:5061")]
        [InlineData("sips:bob@example.com", false, null)]
        [InlineData("bob@", false, null)]
        public void SipAddressesParseWithSipSchemeOnly(string text, bool parsed, string address)
        {
            SipAddressWrapper sipAddress;

            // "SIP:" is accepted regardless of case, and URI parameters and headers are dropped
            // while the port is kept. "sips:" and a missing host are rejected with a null address.
            Assert.Equal(parsed, SipAddressWrapper.TryParse(text, out sipAddress));
            Assert.Equal(address, sipAddress?.ToString());
        }
    }
}
