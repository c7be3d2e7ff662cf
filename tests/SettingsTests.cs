/*
 * Stores the port and address settings and reads them back through the program's Registry class,
 * then checks the address range 16 to 143 at both edges.
 */
using Xunit;

namespace GC.DAQ.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreStoredReadBackAndChecked()
        {
            // The full name is needed because Registry here means the program's class. Passing
            // false tolerates a missing key, so the defaults COM1 and 16 load.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\SolnoVex\\GCDAQ", false);
            Registry.readSettings();
            Assert.Equal("COM1", Registry.port);
            Assert.Equal(16, Registry.address);

            Registry.port = "DEBUG";
            Registry.address = 20;
            Registry.writeSettings();
            // Clearing the fields first proves that the values then come back from storage.
            Registry.port = null;
            Registry.address = 0;
            Registry.readSettings();
            Assert.Equal("DEBUG", Registry.port);
            Assert.Equal(20, Registry.address);
            Assert.True(Registry.checkCurrentPort());

            Registry.port = "COM77";
            Assert.False(Registry.checkCurrentPort());
        }

        [Theory]
        [InlineData(16, true)]
        [InlineData(143, true)]
        [InlineData(15, false)]
        [InlineData(144, false)]
        public void AddressMustLieFrom16To143(byte address, bool valid)
        {
            Registry.address = address;
            Assert.Equal(valid, Registry.checkCurrentAddress());
        }
    }
}
