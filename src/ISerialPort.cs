using System;

namespace GC.DAQ
{
    /// <summary>
    /// This is the iterface put in place that will act like a serialPort
    /// </summary>
    public interface ISerialPort {
        /// <summary>
        /// Opens the serial port
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the serial port
        /// </summary>
        void Close();

        /// <summary>
        /// Discards everything in the in buffer
        /// </summary>
        void DiscardInBuffer();

        /// <summary>
        /// Discards everything in the out buffer
        /// </summary>
        void DiscardOutBuffer();
        
        /// <summary>
        /// Writes a set number of bytes to the port starting from the given offset
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        void Write(Byte[] bytes, int offset, int length);

        /// <summary>
        /// The number of bytes in the out buffer waiting to be sent.
        /// </summary>
        int BytesToWrite { get; set; }

        /// <summary>
        /// True when the port is open
        /// </summary>
        bool IsOpen { get; set; }

        /// <summary>
        /// Reads one byte from the buffer
        /// </summary>
        /// <returns></returns>
        int ReadByte();
    }
}
