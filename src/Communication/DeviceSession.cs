using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using MELRELIX.Protocol;
using MELRELIX.Services;
using Newtonsoft.Json.Linq;

namespace MELRELIX.Communication
{
    internal sealed class DevicePacketEventArgs : EventArgs
    {
        public DevicePacketEventArgs(JObject packet)
        {
            Packet = packet;
        }

        public JObject Packet { get; }
    }

    internal sealed class DeviceSessionErrorEventArgs : EventArgs
    {
        public DeviceSessionErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// The connection to one device: it owns the port, the reading thread and the heartbeat, and
    /// outlives the connect dialog. Packets are raised on the reading thread.
    /// </summary>
    internal sealed class DeviceSession : IDisposable
    {
        private const int HeartbeatInterval = 5000;
        private const string ProtocolVersion = "1.0.0";
        private readonly JsonStreamExtractor extractor = new JsonStreamExtractor(4096, 200);
        private readonly object writeLock = new object();
        private SerialPort serialPort;
        private Thread readThread;
        private volatile bool reading;
        private Timer heartbeatTimer;

        public event EventHandler<DevicePacketEventArgs> PacketReceived;

        public event EventHandler<DeviceSessionErrorEventArgs> CommunicationError;

        public RecordStore RecordStore { get; } = new RecordStore();

        public SerialPortTransport Transport { get; private set; }

        public string PortName { get; private set; }

        public int BaudRate { get; private set; }

        public int Mode { get; private set; }

        public string ChartParam { get; private set; }

        /// <summary>
        /// The last device-info packet (PkgID 1) received.
        /// </summary>
        public JObject DeviceInfo { get; private set; }

        public void Open(string portName, int baudRate)
        {
            Close();
            SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { Handshake = Handshake.None };
            port.Open();
            serialPort = port;
            Transport = new SerialPortTransport(port);
            PortName = portName;
            BaudRate = baudRate;
            reading = true;
            // Mono never raises SerialPort.DataReceived, so the session reads on its own thread.
            readThread = new Thread(ReadLoop) { IsBackground = true, Name = "DeviceSession reader" };
            readThread.Start();
        }

        public void Close()
        {
            heartbeatTimer?.Dispose();
            heartbeatTimer = null;
            reading = false;
            if (readThread != null && readThread != Thread.CurrentThread)
            {
                readThread.Join(1000);
            }
            readThread = null;
            serialPort?.Close();
            extractor.Reset();
        }

        public void Dispose()
        {
            Close();
            serialPort?.Dispose();
            extractor.Dispose();
        }

        public void SendLanguage(string language)
        {
            Write(DeviceProtocolService.BuildSetLanguage(language));
        }

        public void RequestDeviceInfo()
        {
            Write(DeviceProtocolService.BuildGetDeviceInfo(ProtocolVersion));
        }

        public void RequestAllRecords()
        {
            Write(DeviceProtocolService.BuildGetAllRecords());
        }

        public void ClearAllRecords()
        {
            Write(DeviceProtocolService.BuildClearAllRecords());
        }

        public void ApplyHandshake(int mode, string chartParam)
        {
            Mode = mode;
            ChartParam = chartParam;
        }

        public void StartHeartbeat()
        {
            heartbeatTimer?.Dispose();
            heartbeatTimer = new Timer(state =>
            {
                // A heartbeat that cannot be written stops the heartbeat, so the error is told once.
                if (!Write(DeviceProtocolService.BuildHeartBeat()))
                {
                    heartbeatTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }, null, HeartbeatInterval, HeartbeatInterval);
        }

        private bool Write(byte[] frame)
        {
            try
            {
                lock (writeLock)
                {
                    Transport.Write(frame);
                }
                return true;
            }
            catch (Exception ex)
            {
                CommunicationError?.Invoke(this, new DeviceSessionErrorEventArgs(ex));
                return false;
            }
        }

        private void ReadLoop()
        {
            while (reading)
            {
                byte[] bytes;
                try
                {
                    bytes = Transport.ReadAvailable();
                }
                catch (Exception ex)
                {
                    if (reading)
                    {
                        // The port is gone: the heartbeat stops too, so the error is told once.
                        reading = false;
                        heartbeatTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                        CommunicationError?.Invoke(this, new DeviceSessionErrorEventArgs(ex));
                    }
                    return;
                }

                if (bytes.Length == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }

                foreach (byte[] json in extractor.Append(bytes))
                {
                    JObject packet;
                    try
                    {
                        packet = JObject.Parse(Encoding.UTF8.GetString(json));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("DeviceSession: skipped a packet that does not parse: " + ex.Message);
                        continue;
                    }

                    if (packet["PkgID"]?.ToString() == "1")
                    {
                        DeviceInfo = packet;
                    }
                    PacketReceived?.Invoke(this, new DevicePacketEventArgs(packet));
                }
            }
        }
    }
}
