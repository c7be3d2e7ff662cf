/*
 * Adapts System.IO.Ports.SerialPort to the ISerialPort interface that gcmsg talks to, so a real
 * port and a DebugSerialPort can be used the same way. The explicit interface members pass each
 * call straight to the base port. IsOpen and BytesToWrite hide the base properties and read
 * through to them.
 */
using System;
using System.IO.Ports;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;

namespace GC.DAQ
{
    public class SerialPort : System.IO.Ports.SerialPort, ISerialPort
    {
        /// <summary>
        /// All line settings go to the base constructor; gcmsg.Initialize opens ports at 250000
        /// baud, no parity, 8 data bits, one stop bit.
        /// </summary>
        public SerialPort(string comPort, int baud, Parity parity, int dataBits, StopBits stopBits) : base(comPort, baud, parity, dataBits, stopBits)
        {

        }

        public new bool IsOpen
        {
            get { return base.IsOpen; }
            set
            {
                
            }
        }

        void ISerialPort.Open()
        {
            Open();
        }

        void ISerialPort.Close()
        {
            Close();
        }

        void ISerialPort.DiscardInBuffer()
        {
            DiscardInBuffer();
        }

        void ISerialPort.DiscardOutBuffer()
        {
            DiscardOutBuffer();
        }

        void ISerialPort.Write(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
        }

        public new int BytesToWrite
        {
            get { return base.BytesToWrite; }
            set
            {
                
            }
        }

        /// <summary>
        /// Public callers get the base int result cast to a byte.
        /// </summary>
        public new byte ReadByte()
        {
            return (byte)base.ReadByte();
        }

        /// <summary>
        /// Callers using ISerialPort get the base int unchanged; gcmsg.SendGCMessage compares that
        /// int with '&gt;'.
        /// </summary>
        int ISerialPort.ReadByte()
        {
            return base.ReadByte();
        }
    }
}
