/*
 * Stand-in for 32feet (InTheHand.Net, .Bluetooth, .Sockets): its served build drives the Windows
 * Bluetooth stack and fails under Mono. Each `classic` line of the BTCOM_DEVICES file is a device
 * in range, and its serial-port service is the TCP peer on the line's port. Only the members that
 * BTCOM calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Stubs;

namespace InTheHand.Net
{
    /// <summary>
    /// Six bytes, compared by value and printed as 00:1A:7D:DA:71:13.
    /// </summary>
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        private BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>
        /// Takes twelve hex digits, with or without ':' or '-' between the bytes.
        /// </summary>
        public static BluetoothAddress Parse(string address)
        {
            return new BluetoothAddress(Convert.ToUInt64(address.Replace(":", "").Replace("-", ""), 16));
        }

        public override string ToString()
        {
            string hex = _value.ToString("X12");
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(2 * i, 2)));
        }

        public override bool Equals(object obj) => obj is BluetoothAddress other && other._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(BluetoothAddress a, BluetoothAddress b) => Equals(a, b);
        public static bool operator !=(BluetoothAddress a, BluetoothAddress b) => !Equals(a, b);
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The serial port profile's service class id.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        internal static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        /// <summary>
        /// Pairs a device in range, which takes any PIN; false when no device has that address.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            if (!BluetoothClient.InRange().Any(d => d.DeviceAddress == device))
                return false;
            lock (Paired) Paired.Add(device);
            return true;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            DeviceAddress = address;
            DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; }
        public string DeviceName { get; }
    }

    public class BluetoothClient
    {
        private TcpClient _client;

        internal static IEnumerable<BluetoothDeviceInfo> InRange()
        {
            return StubDevice.Read("classic").Select(d => new BluetoothDeviceInfo(BluetoothAddress.Parse(d.Address), d.Name));
        }

        /// <summary>
        /// Like an inquiry, takes about a second, then lists the devices in range.
        /// </summary>
        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            Thread.Sleep(1000);
            return InRange().ToList();
        }

        /// <summary>
        /// The devices in range that BluetoothSecurity.PairRequest paired in this process.
        /// </summary>
        public IReadOnlyCollection<BluetoothDeviceInfo> PairedDevices
        {
            get { lock (BluetoothSecurity.Paired) return InRange().Where(d => BluetoothSecurity.Paired.Contains(d.DeviceAddress)).ToList(); }
        }

        /// <summary>
        /// Connects to the device's serial-port service, the only one a stand-in device has.
        /// SocketException when no device has that address or its peer does not answer.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            StubDevice device = StubDevice.Read("classic").FirstOrDefault(d => BluetoothAddress.Parse(d.Address) == address);
            if (device == null)
                throw new SocketException((int)SocketError.HostNotFound);
            _client = device.Connect();
        }

        public NetworkStream GetStream()
        {
            return _client.GetStream();
        }

        public void Close()
        {
            _client?.Close();
            _client = null;
        }
    }
}
