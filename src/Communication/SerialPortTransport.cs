using System;
using System.IO.Ports;

namespace MELRELIX.Communication
{
    /// <summary>
    /// Byte-level access to a serial port.
    /// </summary>
    internal sealed class SerialPortTransport
    {
        private readonly SerialPort serialPort;

        public SerialPortTransport(SerialPort serialPort)
        {
            this.serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        public bool IsOpen => serialPort.IsOpen;

        public string PortName => serialPort.PortName;

        public void Write(byte[] bytes)
        {
            serialPort.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The bytes that have arrived; empty when none have.
        /// </summary>
        public byte[] ReadAvailable()
        {
            byte[] bytes = new byte[serialPort.BytesToRead];
            int read = bytes.Length > 0 ? serialPort.Read(bytes, 0, bytes.Length) : 0;
            Array.Resize(ref bytes, read);
            return bytes;
        }

        public void Close()
        {
            serialPort.Close();
        }
    }
}
