/*
 * Stand-in for RJCP's SerialPortStream (RJCP.IO.Ports), which no registry serves. A port is played
 * by the TCP peer of its `com` line in the BTCOM_DEVICES file: Open connects to it, what the peer
 * sends fills the receive buffer and raises DataReceived, Read and BytesToRead take from that
 * buffer, and Write sends to the peer. Only the members that BTCOM calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Stubs;

namespace RJCP.IO.Ports
{
    public enum Parity { None }

    public enum StopBits { One }

    public class SerialDataReceivedEventArgs : EventArgs { }

    public class PortDescription
    {
        public PortDescription(string port, string description)
        {
            Port = port;
            Description = description;
        }

        public string Port { get; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
    }

    public class SerialPortStream : Stream
    {
        private readonly string _port;
        private readonly List<byte> _received = new List<byte>();
        private TcpClient _client;

        public SerialPortStream() { }

        /// <summary>
        /// The framing means nothing to a TCP peer and is not kept.
        /// </summary>
        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            _port = port;
            BaudRate = baud;
        }

        public int BaudRate { get; }
        public bool IsOpen => _client != null;
        public int BytesToRead { get { lock (_received) return _received.Count; } }

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// IOException when the port has no `com` line or its peer does not answer.
        /// </summary>
        public void Open()
        {
            StubDevice device = StubDevice.Read("com").FirstOrDefault(d => d.Address == _port);
            if (device == null)
                throw new IOException("No such port: " + _port);
            try
            {
                _client = device.Connect();
            }
            catch (SocketException e)
            {
                throw new IOException("Port " + _port + " cannot be opened: " + e.Message, e);
            }
            StubDevice.StartReading(_client.GetStream(), bytes =>
            {
                lock (_received) _received.AddRange(bytes);
                DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
            });
        }

        /// <summary>
        /// Takes up to count received bytes without waiting.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                int n = Math.Min(count, _received.Count);
                _received.CopyTo(0, buffer, offset, n);
                _received.RemoveRange(0, n);
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_client == null)
                throw new InvalidOperationException("Port is not open");
            _client.GetStream().Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            _client?.Close();
            _client = null;
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

/*
 * Stand-in for RJCP's device manager access (RJCP.IO.DeviceMgr), which reads the Windows device
 * manager: each `com` line of the BTCOM_DEVICES file is one working device whose PortName
 * property is the line's port and whose friendly name and description are the line's name.
 */
namespace RJCP.IO.DeviceMgr
{
    public enum LocateMode { Normal }

    public class DeviceInstance
    {
        private readonly StubDevice _device;

        private DeviceInstance(StubDevice device)
        {
            _device = device;
        }

        public static DeviceInstance[] GetList(LocateMode mode)
        {
            return StubDevice.Read("com").Select(d => new DeviceInstance(d)).ToArray();
        }

        public bool HasProblem => false;
        public string FriendlyName => _device.Name;
        public string DeviceDescription => _device.Name;
        public string Manufacturer => null;

        public object GetDeviceProperty(string key)
        {
            return key == "PortName" ? _device.Address : null;
        }
    }
}
