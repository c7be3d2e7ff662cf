/*
 * Sends request frames to a device over a single static ISerialPort and decodes the replies. The
 * port is shared by every call, and one Mutex guards each open, each close and each
 * write-then-read exchange. Initialize must run before any query or close, because until then the
 * port field is null. A request is built by BuildGCMessage, exchanged by SendGCMessage, and
 * checked and split by ParseGCMessage. QueryDevice then converts the reply's content field to the
 * requested type. In each Get method a failed exchange comes out as ArgumentNullException, and any
 * other failure comes out as NaN or -1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace GC.DAQ
{
    /// <summary>
    /// SolnoVex message (port comms protocol) 
    /// </summary>
    public static class gcmsg
    {
        /// <summary>
        /// Null until an Initialize overload assigns it; every later exchange and Close use
        /// whatever port was set last.
        /// </summary>
        private static ISerialPort SPort;

        /// <summary>
        /// Unnamed, so it is local to this process; holding it for a whole write-and-read keeps
        /// replies from concurrent callers from interleaving on the wire.
        /// </summary>
        private static readonly Mutex ComMutex = new Mutex();

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Open the COM port at 250 kHz
        /// </summary>
        /// <param name="comPort">"COMxx" where xx is the COM port number</param>
        /// <returns>0=Sucess, 1=UnauthorizedAccessException, 2=InvalidOperationException, 3=IOException</returns>
        public static sbyte Initialize(string comPort)
        {
            // Stays 0 unless one of the catches below sets an error code.
            sbyte returnVal = 0;
            Log.Debug("Locked COM Mutex");
            ComMutex.WaitOne();
            // Exceptions not caught here still propagate, but only after the finally block has
            // released the mutex.
            try
            {
                // The 2000 ms ReadTimeout bounds each single-byte read in SendGCMessage, not the
                // whole reply.
                SPort = new SerialPort(comPort, 250000, Parity.None, 8, StopBits.One) { ReadTimeout = 2000 };
                SPort.Open();
            }
            catch (UnauthorizedAccessException)
            {
                returnVal = 1;
            }
            catch (InvalidOperationException)
            {
                returnVal = 2;
            }
            catch (System.IO.IOException)
            {
                returnVal = 3;
            }
            finally
            {
                ComMutex.ReleaseMutex();
                Log.Debug("Unlocked COM Mutex");
            }
            // Logs only when a catch set a nonzero code.
            if (returnVal > 0)
                Log.Error("Error opening COM port. Error " + returnVal);
            
            return returnVal;
        }

        public static sbyte Initialize(DebugSerialPort comPort)
        {
            Log.Debug("Locked COM Mutex");
            ComMutex.WaitOne();
            // The port is assigned before opening, so it stays the shared port even if Open
            // throws.
            SPort = comPort;
            try
            {
                // Any exception from Open returns 1; the finally block still runs first and
                // releases the mutex.
                SPort.Open();
            }
            catch(Exception e)
            {
                Log.Error("Error opening COM port.", e);
                return 1;
            }
            finally
            {
                ComMutex.ReleaseMutex();
                Log.Debug("Unlocked COM Mutex");
            }
            return 0;
        }

        /// <summary>
        /// Close the COM port
        /// </summary>
        /// <param name="comPort">String containing name of port</param>
        /// <returns>0 on success</returns>
        public static sbyte Close(string comPort)
        {
            Log.Debug("Locked COM Mutex");
            ComMutex.WaitOne();
            try
            {
                // Any exception from Close is logged and returns 1, and the finally block releases
                // the mutex before either return.
                SPort.Close();
            }
            catch (Exception e)
            {
                Log.Error("Error closing COM port.", e);
                return 1;
            }
            finally
            {
                ComMutex.ReleaseMutex();
                Log.Debug("Unlocked COM Mutex");
            }
            
            return 0;
        }

        /// <summary>
        /// Query a device value
        /// </summary>
        /// <param name="port">Port to send message</param>
        /// <param name="address">HART address of device</param>
        /// <param name="command">Commnad identifier (GA for get analog value)</param>
        /// <param name="data">Data payload</param>
        /// <returns>Response from device</returns>
        /// <exception cref="ArgumentNullException">Port is null</exception>
        private static T QueryDevice<T>(string command, string data, string port, byte address)
        {
            Log.Debug("Querying device");
            // For example, command "GV" with data "T" builds an 8-byte frame.
            byte[] msgSend = gcmsg.BuildGCMessage(command, data);
            Log.Debug("Built GC Message");

            // SendGCMessage returns null only when the exchange itself failed, such as a read
            // timeout or port error.
            byte[] responseBytes = gcmsg.SendGCMessage(address, msgSend);
            Log.Debug("Sent GC Messsage");

            // That null is rethrown as ArgumentNullException, which each Get method catches and
            // rethrows, keeping communication failures apart from bad values.
            if (responseBytes == null)
            {
                Log.Error("Error sending GC Message");
                throw new ArgumentNullException();
            } 
            // ParseGCMessage returns null for a bad header, length or checksum; indexing that null
            // below throws NullReferenceException, which the Get methods catch as a generic
            // failure.
            byte[][] responseFields = gcmsg.ParseGCMessage(responseBytes);
            Log.Debug("Parsed GC Message");
            // Drops the first byte of the content field, so content "T23.5" gives "23.5"; empty
            // content makes the count -1 and throws.
            string tempStr = Encoding.ASCII.GetString(responseFields[1], 1, responseFields[1].Length - 1);

            // Parses with the invariant culture, so "23.5" becomes 23.5f; for int targets, "23.5"
            // throws and the callers return -1.
            return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(tempStr);
        }

        public static float GetTemperatureMC(string port, byte address, uint channel)
        {
            try
            {
                // Sends data "T" followed by the channel number, so channel 2 sends "T2".
                return QueryDevice<float>("GV", "T" + channel, port, address);
            }
            catch (ArgumentNullException)
            {
                Log.Error("COM error while getting temperature");
                throw new ArgumentNullException();
            }
            catch (Exception ex)
            {
                Log.Error("Error reading temperature: " + ex.StackTrace);
                return float.NaN;
            }
        }

        public static float GetTemperature(string port, byte address)
        {
            try
            {
                // Same query as GetTemperatureMC, with no channel number after the "T".
                return QueryDevice<float>("GV", "T", port, address);
            }
            catch (ArgumentNullException)
            {
                Log.Error("COM error while getting temperature");
                throw new ArgumentNullException();
            }
            catch (Exception ex)
            {
                Log.Error("Error reading temperature: " + ex.StackTrace);
                return float.NaN;
            }
        }

        public static int GetControlMode(string port, byte address)
        {
            try
            {
                // Any failure other than a failed exchange returns -1.
                return QueryDevice<int>("GV", "M", port, address);
            }
            catch (ArgumentNullException)
            {
                Log.Error("COM error while getting control mode");
                throw new ArgumentNullException();
            }
            catch (Exception ex)
            {
                Log.Error("Error reading control mode: " + ex.StackTrace);
                return -1;
            }
        }

        public static float GetUnitSetTemperature(string port, byte address)
        {
            try
            {
                // Any failure other than a failed exchange returns NaN.
                return QueryDevice<float>("GV", "S", port, address);
            }
            catch (ArgumentNullException)
            {
                Log.Error("COM error while getting set temperature");
                throw new ArgumentNullException();
            }
            catch (Exception)
            {
                Log.Error("Error reading set temperature");
                return float.NaN;
            }
        }

        public static int GetPowerRate(string port, byte address)
        {
            try
            {
                // Any failure other than a failed exchange returns -1.
                return QueryDevice<int>("GV", "A", port, address);
            }
            catch (ArgumentNullException)
            {
                Log.Error("COM error while getting set temperature");
                throw new ArgumentNullException();
            }
            catch (Exception)
            {
                Log.Error("Error reading set temperature");
                return -1;
            }
        }

        /// <summary>
        /// No catch here; a reply that fails ParseGCMessage's checks yields null, which is
        /// discarded, so only a failed exchange reaches the caller.
        /// </summary>
        public static void SetUnitSetTemperature(string port, byte address, float newSetTemperature)
        {
            // The float is formatted with the invariant culture, so the device always gets a decimal
            // point.
            byte[] msgSend = BuildGCMessage("SV", "S" + newSetTemperature.ToString(CultureInfo.InvariantCulture));
            byte[] responseBytes = SendGCMessage(address, msgSend);
            Log.Info("Sent set SetTemperature GC Message");
            // The reply is not used, but a null one, from a failed exchange, throws
            // ArgumentNullException here for the caller to catch.
            ParseGCMessage(responseBytes);
        }
		
        public static bool ThermocouplePresent(string port, byte address)
        {
            return true;
        }

        public static bool isCelsius(string port, byte address)
        {
            return true;
        }

        public static float ToCelsius(float farenheit)
        {
            // Example: 212 gives 5/9 * 180 = 100.
            return 5f / 9f * (farenheit - 32);
        }

        public static float ToFarenheit(float celsius)
        {
            // Example: 100 gives 9/5 * 100 + 32 = 212.
            return 9f / 5f * celsius + 32;
        }

        private static byte[] SendGCMessage(byte address, byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            // Labels which exception ended the exchange; it is used only in the error log line.
            int errorNum = 0;

            List<byte> returnBytes = new List<byte>();

            Log.Debug("Locking COM Mutex");
            // Waits with no timeout for any other exchange, open or close to finish.
            ComMutex.WaitOne();
            Log.Debug("COM Mutex Locked");
            try
            {
                Log.Debug("Clearing In/Out Buffers");
                // Discarding leftover input first means the bytes read below belong to this
                // request's reply.
                SPort.DiscardInBuffer();
                SPort.DiscardOutBuffer();

                Log.Debug("Writing Message");
                SPort.Write(bytes, 0, bytes.Length);

                Log.Debug("Wating for message to be sent");

                // Polls every 1 ms until the driver's output buffer has drained.
                while (SPort.BytesToWrite > 0)
                    Thread.Sleep(1);

                Log.Debug("Reading response");
                int bytesRead = 0;

                // Reads byte by byte until '>'. Each byte waits up to the port's ReadTimeout (2000
                // ms for ports opened by name), and a timeout returns null. Once the header is
                // valid, a '>' before the end that the length byte gives, as in the payload or
                // checksum, is kept as data.
                while ((bytesRead = SPort.ReadByte()) != '>' || (returnBytes.Count > 1 && returnBytes[0] + returnBytes[1] == 0xFF && returnBytes.Count <= returnBytes[0]))
                {
                    // Example: length byte 8 with complement 0xF7. A '>' read while 8 or fewer
                    // bytes are held is stored as data. The '>' read once 9 bytes are held ends
                    // the loop, giving the 10 bytes that ParseGCMessage expects.
                    returnBytes.Add((byte) bytesRead);
                }
                // The terminating '>' is kept, because ParseGCMessage counts it in length + 2.
                returnBytes.Add((byte)bytesRead);
              }
            catch (InvalidOperationException)
            {
                // Each caught failure nulls the buffer so the caller gets null; other exception
                // types propagate after the mutex is released.
                returnBytes = null;
                errorNum = 1;
            }
            catch (System.IO.IOException)
            {
                returnBytes = null;
                errorNum = 2;
            }
            catch (UnauthorizedAccessException)
            {
                returnBytes = null;
                errorNum = 3;
            }
            catch (TimeoutException)
            {
                returnBytes = null;
                errorNum = 4;
            }
            finally
            {
                ComMutex.ReleaseMutex();
                Log.Debug("Unlocked COM Mutex");
            }
            if (returnBytes == null)
            {
                // The request frame is logged as one unbroken hex string.
                var hexString = BitConverter.ToString(bytes);
                Log.Error("Error " + errorNum + " when sending GC Message {" + hexString.Replace("-", "") + "}");
            }
            
            return  returnBytes == null ? null : returnBytes.ToArray();
        }

        public static byte[] BuildGCMessage(string command, string data)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (data == null)
                throw new ArgumentNullException("data");

            List<byte> outb = new List<byte>();
            // Counts command, data, two checksum bytes and the terminator, but not the header.
            // "GV" plus "T" gives 6, with complement 0xF9. Beyond 252 characters in total, the
            // byte cast wraps.
            byte length = (byte)(command.Length + data.Length + 2 + 1);
            // The second byte is the one's complement of the length, so the two always add up to
            // 0xFF. ParseGCMessage uses this to check the response header.
            byte complement = (byte)((length ^ 0xFF) & 0xFF);
            outb.Add(length);
            outb.Add(complement);

            foreach (char x in command)
            {
                // Convert.ToByte throws OverflowException for characters above 255, so command and
                // data must use single-byte characters.
                outb.Add(Convert.ToByte(x));
            }
            foreach (char x in data)
            {
                outb.Add(Convert.ToByte(x));
            }

            // The sum covers the header, command and data bytes, but not the checksum or
            // terminator.
            int sum = 0;

            foreach (byte x in outb)
            {
                sum += x;
            }

            // Stored big-endian from bits 8 to 15 and 0 to 7. For "GV"/"T", 6+249+71+86+84 = 496 =
            // 0x01F0, giving bytes 0x01 and 0xF0.
            outb.Add((byte)((sum >> 8) & 0xFF));
            outb.Add((byte)(sum & 0xFF));
            // 62 is ASCII '>', the byte SendGCMessage reads up to.
            outb.Add(62);

            return outb.ToArray();
        }

        public static byte[][] ParseGCMessage(byte[] recvBytes)
        {
            if (recvBytes == null)
                throw new ArgumentNullException("recvBytes");

            List<byte[]> outb = new List<byte[]>();
            // This sits outside the try, so a reply shorter than 2 bytes, such as a lone '>',
            // throws IndexOutOfRangeException to the caller.
            int length = recvBytes[0];
            int complement = recvBytes[1];

            if (length + complement != 0xFF)
            {
                return null; //Command length is incorrect
            }
            // The length byte excludes the two header bytes, so a complete response is exactly
            // length + 2 bytes long.
            if (length + 2 != recvBytes.Length)
            {
                return null; //Response is not correct length
            }
            // The layout is header (2), field 0 (2), content, one byte before the checksum,
            // checksum (2) and '>', so content is length - 6. Length 10 gives a 12-byte reply with
            // 4 content bytes at indexes 4 to 7.
            int msgLen = length - 2 - 4;

            // A length below 6 makes msgLen negative, and the allocation then throws inside this
            // try, so it returns null.
            try
            {
                byte[] checksumA = new byte[2];
                Array.Copy(recvBytes, recvBytes.Length - 3, checksumA, 0, 2);
                int sum = 0;

                // Sums every byte except the two checksum bytes and the trailing '>'.
                for (int i = 0; i < recvBytes.Length - 3; i++)
                {
                    sum += recvBytes[i];
                }

                // Only the low 16 bits of the sum are compared with the big-endian checksum.
                if ((sum & 0xFFFF) != (checksumA[0] << 8 | checksumA[1]))
                    return null;

                byte[] addressA = new byte[2];
                Array.Copy(recvBytes, 2, addressA, 0, 2);
                // Field 0 is the two bytes after the header; QueryDevice reads only field 1, the
                // content.
                outb.Add(addressA);

                byte[] contentA = new byte[msgLen];
                Array.Copy(recvBytes, 4, contentA, 0, msgLen);
                outb.Add(contentA);

                byte[] terminatorA = new byte[1];
                // Field 2 is the single byte just before the checksum.
                Array.Copy(recvBytes, recvBytes.Length - 4, terminatorA, 0, 1);
                outb.Add(terminatorA);
            }
            catch
            {
                // Any exception while slicing logs the whole reply as hex and returns null, as the
                // failed checks above do.
                var hexString = BitConverter.ToString(recvBytes);
                Log.Error("Error Parsing GC Message {" + hexString.Replace("-", "") + "}");
                return null;
            }
            return outb.ToArray();
        }
    }

}
