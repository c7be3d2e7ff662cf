/*
 * Checks the gcmsg frame format and the port calls built on it. A frame is a length byte, its
 * complement to 255, the command and data, a two-byte big-endian sum of all earlier bytes, and a
 * '>' terminator. Parsing splits an answer into address, reply text and trailing byte, and gives
 * null when any field is broken. The call tests run on the port named "DEBUG".
 */
using System;
using System.Globalization;
using Xunit;

namespace GC.DAQ.Tests
{
    public class GcMsgTests
    {
        /// <summary>
        /// The length byte 6 counts the three payload bytes, two checksum bytes and terminator that
        /// follow the complement.
        /// </summary>
        [Fact]
        public void BuildFramesLengthComplementCommandDataChecksumAndTerminator()
        {
            // 6 + 249 + 'G' + 'V' + 'T' = 496 = 0x01F0.
            Assert.Equal(new byte[] { 6, 249, (byte)'G', (byte)'V', (byte)'T', 0x01, 0xF0, (byte)'>' }, gcmsg.BuildGCMessage("GV", "T"));
        }

        /// <summary>
        /// "T25" from address "00", then the byte 7: 9 + 246 + '0' + '0' + 'T' + '2' + '5' + 7 = 545 = 0x0221.
        /// </summary>
        private static byte[] Answer()
        {
            return new byte[] { 9, 246, (byte)'0', (byte)'0', (byte)'T', (byte)'2', (byte)'5', 7, 0x02, 0x21, (byte)'>' };
        }

        [Fact]
        public void ParseTakesAnAnswerApart()
        {
            byte[][] fields = gcmsg.ParseGCMessage(Answer());
            Assert.Equal(new[] { (byte)'0', (byte)'0' }, fields[0]);
            Assert.Equal(new[] { (byte)'T', (byte)'2', (byte)'5' }, fields[1]);
            Assert.Equal(new byte[] { 7 }, fields[2]);
        }

        [Fact]
        public void ParseRefusesBadComplementLengthAndChecksum()
        {
            byte[] badComplement = Answer();
            // 9 + 245 = 254, so the complement no longer sums to 255 with the length.
            badComplement[1] = 245;
            Assert.Null(gcmsg.ParseGCMessage(badComplement));

            byte[] answer = Answer();
            // Dropping the terminator leaves eight bytes after the complement where the length
            // byte promises nine.
            byte[] tooShort = new byte[answer.Length - 1];
            Array.Copy(answer, tooShort, tooShort.Length);
            Assert.Null(gcmsg.ParseGCMessage(tooShort));

            byte[] badChecksum = Answer();
            // Raises the checksum's low byte from 0x21 to 0x22, so it reads 546 against the 545
            // summed.
            badChecksum[9]++;
            Assert.Null(gcmsg.ParseGCMessage(badChecksum));
        }

        [Fact]
        public void AnAbsentPortGivesTheConnectionError()
        {
            // 3 is the code the test expects when the named port cannot be connected.
            Assert.Equal(3, gcmsg.Initialize("COM9"));
        }

        [Fact]
        public void TheDebugPortIsShownSetAndDisconnected()
        {
            Assert.Equal(0, gcmsg.Initialize(new DebugSerialPort()));
            Assert.Equal(25f, gcmsg.GetTemperature("DEBUG", 16));
            Assert.Equal(25f, gcmsg.GetUnitSetTemperature("DEBUG", 16));

            gcmsg.SetUnitSetTemperature("DEBUG", 16, 40);
            Assert.Equal(40f, gcmsg.GetUnitSetTemperature("DEBUG", 16));
            Assert.Equal(26f, gcmsg.GetTemperature("DEBUG", 16));
            Assert.Equal(27f, gcmsg.GetTemperature("DEBUG", 16));
            Assert.True(gcmsg.GetPowerRate("DEBUG", 16) > 0);
            Assert.Equal(1, gcmsg.GetControlMode("DEBUG", 16));
            Assert.Equal(28f, gcmsg.GetTemperatureMC("DEBUG", 16, 2));

            gcmsg.Close("DEBUG");
            // After Close the "DEBUG" name no longer resolves, and the call throws rather than
            // returning a value.
            Assert.Throws<ArgumentNullException>(() => gcmsg.GetTemperature("DEBUG", 16));
        }

        [Fact]
        public void AFractionalSetPointReachesTheDeviceWithADecimalPoint()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // fr-FR writes 30.5 as "30,5", so a conversion bound to the current culture would
                // fail to round-trip.
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                Assert.Equal(0, gcmsg.Initialize(new DebugSerialPort()));
                gcmsg.SetUnitSetTemperature("DEBUG", 16, 30.5f);
                Assert.Equal(30.5f, gcmsg.GetUnitSetTemperature("DEBUG", 16));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                gcmsg.Close("DEBUG");
            }
        }
    }
}
