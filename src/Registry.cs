/*
 * Holds the serial port name and bus address in static fields, and loads and saves them under a
 * per-user registry key. readSettings fills the fields and creates the key if needed.
 * writeSettings and both checks read those fields, so readSettings should run first.
 */
using System;
using Microsoft.Win32;
using System.IO.Ports;
using System.Linq;

namespace GC.DAQ
{
    class Registry
    {

        public static string port;
        public static byte address;

        public static void readSettings()
        {
            // The key is opened writable so that missing defaults can be stored. A first run
            // therefore starts with COM1 and address 16.
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SolnoVex\\GCDAQ", true);
            if(key == null)
            {
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\SolnoVex\\GCDAQ");
            }
            if (key.GetValue("port") == null)
            {
                key.SetValue("port", "COM1");
            }
            if (key.GetValue("address") == null)
            {
                key.SetValue("address", 16);
            }
            port = (string)key.GetValue("port");
            // The address is stored as an integer registry value, so it is unboxed to int before
            // it is narrowed to a byte.
            address = (byte)(int)key.GetValue("address");
            key.Close();
        }

        public static void writeSettings()
        {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SolnoVex\\GCDAQ", true);
            key.SetValue("port", port);
            key.SetValue("address", (int)address);
            key.Close();
        }

        public static bool checkCurrentPort()
        {
            String[] ports = SerialPort.GetPortNames();
            // DEBUG is accepted although no such port exists. Any other name must exactly match a
            // port present right now.
            if (port.Equals("DEBUG")) return true;
            else if (ports.Contains(port)) { return true; }
            else return false;
        }

        public static bool checkCurrentAddress()
        {
            // Valid addresses run from 16 to 143 inclusive. The non-short-circuit | simply
            // evaluates both bounds.
            if (address <= 15 | address > 143)
            {
                return false;
            }
            else return true;
        }

    }
}
