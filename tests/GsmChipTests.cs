/*
 * Checks how GsmChip.ProcessContent splits a received modem text. Fixed awaited texts alternate
 * with null slots that take what lies between them. Text that ends early gives false, and two
 * adjacent null slots are rejected.
 */
using System;
using Xunit;

namespace EOLTester.Tests
{
    public class GsmChipTests
    {
        [Fact]
        public void ProcessContent_FillsTheSlotsBetweenTheAwaitedTexts()
        {
            string[] slots = { "AT+CBC", "+CBC: ", null, ",", null, ",", null };
            // Trace: after "AT+CBC" and "+CBC: ", slot 2 gets "0" up to the first ",", slot 4 gets
            // "80", and the last slot takes the whole rest.
            Assert.True(GsmChip.ProcessContent(slots, "AT+CBC\r\r\n+CBC: 0,80,4010\r\n\r\nOK\r\n"));
            Assert.Equal(new[] { "0", "80", "4010\r\n\r\nOK\r\n" }, new[] { slots[2], slots[4], slots[6] });

            string[] echoIgnored = { null, "Call Ready" };
            Assert.True(GsmChip.ProcessContent(echoIgnored, "\0RDY\r\nCall Ready\r\n"));
            Assert.Equal("RDY\r\n", echoIgnored[0]);

            Assert.False(GsmChip.ProcessContent(new[] { "AT+QCCID", null, "OK" }, "AT+QCCID\r\r\n8988"));
            Assert.Throws<ArgumentException>(() => GsmChip.ProcessContent(new[] { "AT", null, null }, "AT\r\r\nOK\r\n"));
        }
    }
}
