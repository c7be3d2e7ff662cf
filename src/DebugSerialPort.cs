using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GC.DAQ
{
    /// <summary>
    /// The simulated controller behind the DEBUG port. It answers the frames that gcmsg sends as a
    /// device on the wire would, with one sensor that moves toward the set point.
    /// </summary>
    public class DebugSerialPort : ISerialPort
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The answer to the last request, read back a byte at a time.
        /// </summary>
        private readonly Queue<byte> answer = new Queue<byte>();

        private float temperature = 25;
        private float setPoint = 25;

        public bool IsOpen { get; set; }

        /// <summary>
        /// Writes complete at once, so nothing ever waits to be sent.
        /// </summary>
        public int BytesToWrite
        {
            get { return 0; }
            set { }
        }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void DiscardInBuffer()
        {
            answer.Clear();
        }

        public void DiscardOutBuffer()
        {
        }

        /// <summary>
        /// Takes one request as BuildGCMessage frames it and queues the answer. A request it does
        /// not know gets no answer.
        /// </summary>
        public void Write(byte[] bytes, int offset, int length)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");

            // Length, complement, two-letter command, data, two checksum bytes and '>'.
            string command = Encoding.ASCII.GetString(bytes, offset + 2, 2);
            string data = Encoding.ASCII.GetString(bytes, offset + 4, length - 7);
            float value;
            Log.Debug("Simulated device received " + command + " " + data);

            if (command == "GV" && data.StartsWith("T"))
            {
                // Each read moves the sensor one step, of at most 1 degree, toward the set point.
                temperature += Math.Max(-1, Math.Min(1, setPoint - temperature));
                Answer("T", temperature);
            }
            else if (command == "GV" && data == "S")
                Answer("S", setPoint);
            else if (command == "GV" && data == "M")
                Answer("M", 1);
            else if (command == "GV" && data == "A")
                Answer("A", (int)Math.Max(0, Math.Min(100, (setPoint - temperature) * 10)));
            else if (command == "SV" && data.StartsWith("S") && float.TryParse(data.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                // As a device does, it reads the value only with a decimal point.
                setPoint = value;
                Answer("S", setPoint);
            }
        }

        /// <summary>
        /// Queues an answer laid out as ParseGCMessage reads it: length, complement, two address
        /// bytes, the content, one more byte, the checksum and '>'. That is BuildGCMessage's frame
        /// with the address in the command's place and the extra byte after the content.
        /// </summary>
        private void Answer(string letter, float value)
        {
            answer.Clear();
            foreach (byte x in gcmsg.BuildGCMessage("00", letter + value.ToString(CultureInfo.InvariantCulture) + "\0"))
            {
                answer.Enqueue(x);
            }
        }

        /// <summary>
        /// Returns the queued answer a byte at a time; with nothing queued it times out as a port
        /// does.
        /// </summary>
        public int ReadByte()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            if (answer.Count == 0)
                throw new TimeoutException();
            return answer.Dequeue();
        }
    }
}
