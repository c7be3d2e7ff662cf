using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace GC.DAQ
{
    /// <summary>
    /// Static wrapper over the native driver. Every driver call is made while holding one shared
    /// mutex, so calls from different threads never overlap on the bus.
    /// </summary>
    public class EZZone
    {
        /// <summary>
        /// This function initializes communication with a EZ-ZONE through the port comm
        /// </summary>
        /// <param name="PortName">Pointer to string containing port name. e.g. “COM2”.</param>
        /// <returns>Returns nonzero if port is opened succesfully</returns>
        [DllImport("EZZONEDriver.dll", EntryPoint = "EZZONEDriver_Init")]
        private static extern sbyte Init(String PortName);


        /// <summary>
        /// This function closes communication with the EZ-ZONE through a port comm
        /// </summary>
        /// <param name="PortName">Pointer to string containing port name. e.g. “COM2”.</param>
        /// <returns>Returns nonzero if port is closed succesfully</returns>
        [DllImport("EZZONEDriver.dll", EntryPoint = "EZZONEDriver_Close")]
        private static extern sbyte Close(String PortName);

        /// <summary>
        /// This function reads a parameter value from an EZ-ZONE onto a serial data bus shared by multiple instruments.
        /// </summary>
        /// <param name="PortName">String. Com port name. e.g. “COM2”.
        /// Automatically relases/reopens port on every call for multi - instrument operation.</param>
        /// <param name="Address">unsigned character. Modbus router address, 16 through 143 typically.</param>
        /// <param name="ParamId">int. Parameter ID number as defined in the EZ-ZONE Manual.</param>
        /// <param name="Instance">Sbyte. Modbus instance number. For most inputs and outputs the typical value is 1,
        /// Function instances start at 1 except in Profile where they start at zero.</param>
        /// <param name="Value">Character pointer. Pointer to the variable to return the reading.</param>
        /// <returns>Byte. Zero if access is successful.</returns>
        [DllImport("EZZONEDriver.dll", EntryPoint = "EZZONEDriver_Read")]
        private static extern sbyte Read(string PortName, byte Address, int ParamId, sbyte Instance, StringBuilder Value);

        /// <summary>
        /// This function writes a parameter value to an EZ-ZONE onto a serial data bus shared by multiple instruments.
        /// </summary>
        /// <param name="PortName">String. Com port name. e.g. “COM2”.
        /// Automatically relases/reopens port on every call for multi - instrument operation.</param>
        /// <param name="Address">unsigned character. Modbus router address, 16 through 143 typically.</param>
        /// <param name="ParamId">int. Parameter ID number as defined in the EZ-ZONE Manual.</param>
        /// <param name="Instance">Sbyte. Modbus instance number. For most inputs and outputs the typical value is 1,
        /// Function instances start at 1 except in Profile where they start at zero.</param>
        /// <param name="Value">String. The value to be sent to the unit.</param>
        /// <returns>Byte. Zero if access is successful.</returns>
        [DllImport("EZZONEDriver.dll", EntryPoint = "EZZONEDriver_Write")]
        private static extern sbyte Write(String PortName, byte Address, int ParamId, sbyte Instance, String Value);

        /// <summary>
        /// Mutex for the EZ-Zone
        /// </summary>
        private static Mutex mut = new Mutex();

        /// <summary>
        /// Object that store the returned value from Read()
        /// </summary>
        private static StringBuilder busReturn = new StringBuilder("", 25);

        /// <summary>
        /// This is used to open the port that will talk to the EZ-ZONE.
        /// </summary>
        /// <param name="port">The com port number</param>
        /// <returns>-1 if error</returns>
        public static sbyte initialize(string port)
        {
            mut.WaitOne();
            sbyte errorCode = Init(port);
            mut.ReleaseMutex();
            return errorCode;
        }

        /// <summary>
        /// This is used to close the port that was opened to talk to the EZ-ZONE.
        /// </summary>
        /// <param name="port">The com port number</param>
        /// <returns></returns>
        public static sbyte close(string port)
        {
            mut.WaitOne();
            sbyte errorCode = Close(port);
            mut.ReleaseMutex();
            return errorCode;
        }

        /// <summary>
        /// Gets the current temperature of the EZ-ZONE.
        /// </summary>
        /// <param name="port">The name of the Com port used to talk to the EZ-ZONE</param>
        /// <param name="address">The address of the device utilized in the asynchronous bus</param>
        /// <returns></returns>
        public static float getTemperature(string port, byte address)
        {
            try
            {
                mut.WaitOne();
                sbyte readResult = Read(port, address, 4001, 1, busReturn);
                // The reply is taken while the mutex is held, so another call cannot overwrite it
                // first. A parse failure then falls through to the catch with the mutex free.
                string reading = busReturn.ToString();
                mut.ReleaseMutex();
                // A failed read gives NaN, not whatever busReturn held from an earlier call.
                return readResult == 0 ? float.Parse(reading, CultureInfo.InvariantCulture) : float.NaN;
            } catch (Exception e)
            {
                // Any failure, including a malformed reading, is reported only to the console and
                // shows up as NaN.
                Console.WriteLine(e.ToString());
                return float.NaN;
            }
        }

        /// <summary>
        /// Gets the set temperature of the EZ-ZONE.
        /// </summary>
        /// <param name="port">The name of the Com port used to talk to the EZ-ZONE</param>
        /// <param name="address">The address of the device utilized in the asynchronous bus</param>
        /// <returns></returns>
        public static float getSetTemperature(string port, byte address)
        {
            // Unlike getTemperature there is no catch, so a value that does not parse throws to
            // the caller after the mutex has been released.
            mut.WaitOne();
            sbyte readResult = Read(port, address, 7001, 1, busReturn);
            string reading = busReturn.ToString();
            mut.ReleaseMutex();
            // As in getTemperature, a failed read gives NaN.
            return readResult == 0 ? float.Parse(reading, CultureInfo.InvariantCulture) : float.NaN;
        }

        /// <summary>
        /// Sets the Temperature of the EZ-ZONE
        /// </summary>
        /// <param name="port">The name of the Com port used to talk to the EZ-ZONE</param>
        /// <param name="address">The address of the device utilized in the asynchronous bus</param>
        /// <param name="newSetTemperature"> The new temperature to be set</param>
        public static void setSetTemperature(string port, byte address, float newSetTemperature)
        {
            mut.WaitOne();
            // The setpoint goes out as invariant-culture text, with a decimal point, the same way
            // getSetTemperature parses it back.
            Write(port, address, 7001, 1, newSetTemperature.ToString(CultureInfo.InvariantCulture));
            mut.ReleaseMutex();
        }

        /// <summary>
        /// Checks to see if the EZ-ZONE thermocouple is present
        /// </summary>
        /// <param name="port">The name of the port used to talk to the EZ-ZONE</param>
        /// <param name="address">The address of the device utilized in the asynchronous bus</param>
        /// <returns></returns>
        public static bool thermocouplePresent(string port, byte address)
        {
            // The mutex is released on both return paths below.
            mut.WaitOne();
            if (Read(port, address, 4002, 1, busReturn) == 0)
            {
                // Only a successful read that returns 61 counts as present; a failed read or any
                // other value, integer or not, gives false.
                if (int.TryParse(busReturn.ToString(), out int reply) && reply == 61)
                {
                    mut.ReleaseMutex();
                    return true;
                }
            }
            mut.ReleaseMutex();
            return false;
        }

        /// <summary>
        /// Determines if the EZ-Zone is measuring in celsius
        /// </summary>
        /// <param name="port">The name of the port used to talk to the EZ-ZONE</param>
        /// <param name="address">The address of the device utilized in the asynchronous bus</param>
        /// <returns></returns>
        public static bool isCelsius(string port, byte address)
        {
            mut.WaitOne();
            sbyte readResult = Read(port, address, 17050, 1,busReturn);
            try
            {
                // Only 30 means not Celsius; any other integer is taken as Celsius, and a failed
                // read or unparseable text gives false.
                if (readResult != 0 || int.Parse(busReturn.ToString()) == 30)
                {
                    mut.ReleaseMutex();
                    return false;
                }
            }
            catch
            {
                mut.ReleaseMutex();
                return false;
            }
            mut.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Converts Farenheit to Celsius
        /// </summary>
        /// <param name="farenheit">The farenheit temperature.</param>
        /// <returns></returns>
        public static float toCelsius(float farenheit)
        {
            // 212 F gives (5/9) * 180 = 100 C.
            return (5.0f / 9.0f) * (farenheit - 32);
        }

        /// <summary>
        /// Converts Celsius temperature to Farenheit
        /// </summary>
        /// <param name="celsius">The Celsius temperature.</param>
        /// <returns></returns>
        public static float toFarenheit(float celsius)
        {
            // 100 C gives 1.8 * 100 + 32 = 212 F.
            return ((9.0f / 5.0f) * celsius) + 32;
        }

    }

}
