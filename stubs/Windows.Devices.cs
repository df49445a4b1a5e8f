/*
 * Stand-in for the Windows Runtime's Bluetooth LE API (Windows.Devices.Enumeration,
 * .Bluetooth, .Bluetooth.GenericAttributeProfile, with the Windows.Foundation and
 * Windows.Storage.Streams types and the byte[] / IBuffer extensions they use), which needs Windows
 * and a radio. Each `le` line of the BTCOM_DEVICES file is a device in range, with one GATT
 * service whose one characteristic notifies what the line's TCP peer sends and writes what it is
 * given to that peer. Async members return Task<T>. Only the members that BTCOM calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source, int offset, int length)
        {
            return new ByteBuffer(source.Skip(offset).Take(length).ToArray());
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return ((ByteBuffer)source).Bytes.ToArray();
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// Lists the devices in range. BluetoothLEDevice's selector is the only one used, so it is
        /// not read.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
        {
            return Task.FromResult<IReadOnlyList<DeviceInformation>>(StubDevice.Read("le").Select(d => new DeviceInformation(d.Address, d.Name)).ToList());
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice : IDisposable
    {
        private readonly StubDevice _device;
        private TcpClient _client;
        private GattDeviceServicesResult _services;

        private BluetoothLEDevice(StubDevice device)
        {
            _device = device;
        }

        public static string GetDeviceSelector()
        {
            return "System.Devices.Aep.ProtocolId:=BluetoothLE";
        }

        /// <summary>
        /// Null when no device in range has that id.
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            StubDevice device = StubDevice.Read("le").FirstOrDefault(d => d.Address == deviceId);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        /// <summary>
        /// Connects to the device's TCP peer on the first call; Unreachable, with no services, when
        /// the peer does not answer.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            if (_services == null)
            {
                try
                {
                    _client = _device.Connect();
                }
                catch (SocketException)
                {
                    return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
                }
                GattCharacteristic characteristic = new GattCharacteristic(_client.GetStream());
                _services = new GattDeviceServicesResult(GattCommunicationStatus.Success, new[] { new GattDeviceService(characteristic) });
            }
            return Task.FromResult(_services);
        }

        public void Dispose()
        {
            _client?.Close();
            _client = null;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    [Flags]
    public enum GattCharacteristicProperties { WriteWithoutResponse = 4, Write = 8, Notify = 16 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattDeviceService
    {
        private readonly GattCharacteristic _characteristic;

        internal GattDeviceService(GattCharacteristic characteristic)
        {
            _characteristic = characteristic;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult(new[] { _characteristic }));
        }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattCharacteristic
    {
        private readonly NetworkStream _stream;
        private bool _notifying;

        /// <summary>
        /// What the peer sends while notifications are off is lost, as with a real device.
        /// </summary>
        internal GattCharacteristic(NetworkStream stream)
        {
            _stream = stream;
            StubDevice.StartReading(stream, bytes =>
            {
                if (_notifying)
                    ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(bytes)));
            });
        }

        public GattCharacteristicProperties CharacteristicProperties => GattCharacteristicProperties.Notify | GattCharacteristicProperties.Write;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            _notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// Unreachable when the peer has gone.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            try
            {
                byte[] bytes = value.ToArray();
                _stream.Write(bytes, 0, bytes.Length);
                return Task.FromResult(GattCommunicationStatus.Success);
            }
            catch (IOException)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
        }
    }
}
