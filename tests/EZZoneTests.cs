/*
 * Runs initialize, set, read and close through EZZone, with each test opening its own port name so
 * no state carries over between tests. The tests expect reads after close to report failure with
 * NaN or false, and a set point to cross unchanged in any culture.
 */
using System.Globalization;
using Xunit;

namespace GC.DAQ.Tests
{
    /// <summary>
    /// Runs EZZone on the stand-in driver, stubs/EZZONEDriver.c.
    /// </summary>
    public class EZZoneTests
    {
        [Fact]
        public void SetPointTemperatureAndChecksGoThroughTheDriver()
        {
            Assert.NotEqual(0, EZZone.initialize("COM3"));
            EZZone.setSetTemperature("COM3", 16, 30);
            Assert.Equal(30f, EZZone.getSetTemperature("COM3", 16));
            // The test expects each temperature read to be one degree above the last, 26 then 27.
            Assert.Equal(26f, EZZone.getTemperature("COM3", 16));
            Assert.Equal(27f, EZZone.getTemperature("COM3", 16));
            Assert.True(EZZone.thermocouplePresent("COM3", 16));
            Assert.True(EZZone.isCelsius("COM3", 16));
            Assert.NotEqual(0, EZZone.close("COM3"));
        }

        [Fact]
        public void AClosedPortHasNoThermocouple()
        {
            // COM4 is never initialized here, so the check must report no thermocouple.
            Assert.False(EZZone.thermocouplePresent("COM4", 16));
        }

        [Fact]
        public void AFailedReadIsNotAnsweredFromAnEarlierReply()
        {
            EZZone.initialize("COM5");
            Assert.True(EZZone.thermocouplePresent("COM5", 16));
            EZZone.close("COM5");
            // float.NaN equals itself under Equals, which Assert.Equal uses, so this passes only
            // when the read really returns NaN.
            Assert.Equal(float.NaN, EZZone.getTemperature("COM5", 16));
            Assert.Equal(float.NaN, EZZone.getSetTemperature("COM5", 16));
            Assert.False(EZZone.isCelsius("COM5", 16));
        }

        [Fact]
        public void AFractionalSetPointCrossesTheDriverWithADecimalPoint()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                EZZone.initialize("COM6");
                EZZone.setSetTemperature("COM6", 16, 30.5f);
                Assert.Equal(30.5f, EZZone.getSetTemperature("COM6", 16));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                EZZone.close("COM6");
            }
        }
    }
}
