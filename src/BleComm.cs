/*
 * Bridges a serial-port-style interface (Open, Read, Write, BytesToRead, Close) to a Bluetooth LE
 * device. Open blocks while a pool thread finds the device by its id and walks its GATT services:
 * the first characteristic that notifies feeds the read queue through ValueChanged, and the first
 * that can be written takes Write. Read only touches that queue, so it returns without waiting on
 * the link. Close stops the notifications and releases the device. The baud rate means nothing to
 * BLE and is not used. Search fills _deviceList with the BLE devices found in each round.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace BTCOM
{
    public class BleComm : IDevComm
    {
        /// <summary>
        /// Replaced by a new list on each search round instead of being changed, so a reader on
        /// another thread never sees it half filled.
        /// </summary>
        public List<DeviceInformation> _deviceList = new List<DeviceInformation>();

        /// <summary>
        /// Filled by the ValueChanged handler and emptied by Read and DiscardInBuffer.
        /// </summary>
        private readonly ConcurrentQueue<byte> _readQueue = new ConcurrentQueue<byte>();

        private bool disposed;
        private bool _isOpen;
        private BluetoothLEDevice _device;
        private GattCharacteristic _notifyCharacteristic;
        private GattCharacteristic _writeCharacteristic;
        private CancellationTokenSource _cancellationSearchTokenSource;

        public int BytesToRead => _readQueue.Count;
        public bool IsOpen => _isOpen;
        public DevInfo devInfo { get; private set; }

        public BleComm()
        {
        }

        public BleComm(DevInfo devInfo, int baudRate)
        {
            this.devInfo = devInfo;
        }

        /// <summary>
        /// True when a notifying and a writable characteristic were found and notifications are
        /// on. Any failure is logged and reported as false.
        /// </summary>
        private async Task<bool> BleConn()
        {
            try
            {
                _device = await BluetoothLEDevice.FromIdAsync(devInfo.DeviceBLEInfo.Id);
                if (_device == null)
                {
                    Console.WriteLine("BleConn : no device " + devInfo.DeviceBLEInfo.Id);
                    return false;
                }

                GattDeviceServicesResult services = await _device.GetGattServicesAsync();
                if (services.Status != GattCommunicationStatus.Success)
                {
                    Console.WriteLine("BleConn GetGattServices : " + services.Status);
                    return false;
                }

                foreach (GattDeviceService service in services.Services)
                {
                    GattCharacteristicsResult characteristics = await service.GetCharacteristicsAsync();
                    foreach (GattCharacteristic characteristic in characteristics.Characteristics)
                    {
                        GattCharacteristicProperties properties = characteristic.CharacteristicProperties;
                        if (_notifyCharacteristic == null && properties.HasFlag(GattCharacteristicProperties.Notify))
                        {
                            _notifyCharacteristic = characteristic;
                        }
                        if (_writeCharacteristic == null && (properties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) != 0)
                        {
                            _writeCharacteristic = characteristic;
                        }
                    }
                }
                if (_notifyCharacteristic == null || _writeCharacteristic == null)
                {
                    Console.WriteLine("BleConn : no characteristic to notify or to write");
                    return false;
                }

                _notifyCharacteristic.ValueChanged += OnValueChanged;
                GattCommunicationStatus status = await _notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                Console.WriteLine("BleConn notify : " + status);
                return status == GattCommunicationStatus.Success;
            }
            catch (Exception e)
            {
                Console.WriteLine($"BleConn Exception : {e.Message}");
                return false;
            }
        }

        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            foreach (byte data in args.CharacteristicValue.ToArray())
            {
                _readQueue.Enqueue(data);
            }
        }

        /// <summary>
        /// Blocks until the connect step returns. On failure nothing is kept, as after Close.
        /// </summary>
        public bool Open()
        {
            _isOpen = Task.Run(BleConn).Result;
            Console.WriteLine(_isOpen ? "Connected." : "Connection Failed.");
            if (!_isOpen)
            {
                Release();
            }
            return _isOpen;
        }

        /// <summary>
        /// Turns the notifications off, then releases the device. Bytes left in the read queue are
        /// not cleared.
        /// </summary>
        public void Close()
        {
            if (_isOpen)
            {
                _isOpen = false;
                _notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None).Wait();
            }
            Release();
        }

        private void Release()
        {
            if (_notifyCharacteristic != null)
            {
                _notifyCharacteristic.ValueChanged -= OnValueChanged;
                _notifyCharacteristic = null;
            }
            _writeCharacteristic = null;
            _device?.Dispose();
            _device = null;
        }

        public void DiscardInBuffer()
        {
            while (_readQueue.TryDequeue(out _)) ;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The finalizer path passes false, so
        /// it touches no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }

                disposed = true;
            }
        }

        ~BleComm()
        {
            Dispose(false);
        }

        public string GetPortName()
        {
            return devInfo.DeviceBLEInfo.Name;
        }

        /// <summary>
        /// Copies up to count bytes without waiting and returns how many it copied.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var bytesRead = 0;
            while (bytesRead < count && _readQueue.TryDequeue(out var byteValue))
            {
                buffer[offset + bytesRead] = byteValue;
                bytesRead++;
            }

            return bytesRead;
        }

        /// <summary>
        /// Blocks the calling thread until StopSearch, finding the BLE devices every five seconds.
        /// </summary>
        public void Search()
        {
            _cancellationSearchTokenSource = new CancellationTokenSource();
            while (!_cancellationSearchTokenSource.Token.IsCancellationRequested)
            {
                _deviceList = DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector()).Result.ToList();

                _cancellationSearchTokenSource.Token.WaitHandle.WaitOne(5000);
            }
        }

        public void StopSearch()
        {
            _cancellationSearchTokenSource?.Cancel();
        }

        /// <summary>
        /// Sends buffer[offset] up to buffer[offset+count-1] and waits for the write to finish,
        /// with a response when the characteristic offers one.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            GattWriteOption option = _writeCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse;
            GattCommunicationStatus status = _writeCharacteristic.WriteValueAsync(buffer.AsBuffer(offset, count), option).Result;
            Console.WriteLine("BleComm Write : " + count + " " + status);
            return count;
        }
    }
}
