/*
 * Turns a DevInfo into a working connection. The factory picks the concrete class from the device
 * type and hands it the device and the baud rate. DevComm instead holds a slot for each of the
 * three connection kinds, creates only the one that matches the type, and forwards every IDevComm
 * member to it through the same switch on that type. In DevComm, a type with no matching case
 * falls through to default results instead of failing.
 */
using System;

namespace BTCOM
{
    /// <summary>
    /// What every connection kind offers its caller: a serial-port-style stream of bytes to one
    /// device, and a search for devices of its kind.
    /// </summary>
    public interface IDevComm : IDisposable
    {
        int BytesToRead { get; }
        bool IsOpen { get; }
        DevInfo devInfo { get; }
        bool Open();
        void Close();
        int Read(byte[] buffer, int offset, int count);
        int Write(byte[] buffer, int offset, int count);
        void DiscardInBuffer();
        string GetPortName();
        void Search();
    }

    /// <summary>
    /// Device Communication Factory
    /// </summary>
    public static class DevCommFactory
    {
        /// <summary>
        /// The baud rate defaults to 9600 and is passed to every connection type. A NONE type, such
        /// as the one set by DevInfo's parameterless constructor, reaches the default branch and
        /// throws.
        /// </summary>
        public static IDevComm CreateDevComm(DevInfo devInfo, int baudRate = 9600)
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    return new BleComm(devInfo, baudRate);

                case DeviceType.BtClassic:
                    return new BluetoothClassicConnection(devInfo, baudRate);

                case DeviceType.COMPORT:
                    return new Comport(devInfo, baudRate);

                default:
                    throw new ArgumentException($"지원하지 않는 장치 타입입니다: {devInfo.Type}");
            }
        }
    }

    /// <summary>
    /// Keeps the choice of type inside one object. Only one of the three fields below is ever
    /// assigned, so each member must switch on the same type the constructor used.
    /// </summary>
    internal class DevComm : IDevComm
    {
        BleComm ble;
        BluetoothClassicConnection blc;
        Comport comport;

        private readonly DevInfo _devInfo;

        public DevInfo devInfo => _devInfo;

        /// <summary>
        /// Creates only the connection for devInfo.Type. For NONE nothing is created, and each
        /// member then returns its default value or does nothing.
        /// </summary>
        public DevComm(DevInfo devInfo, int baudRate)
        {
            this._devInfo = devInfo;

            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    ble = new BleComm(devInfo, baudRate);
                    break;
                case DeviceType.BtClassic:
                    blc = new BluetoothClassicConnection(devInfo, baudRate);
                    break;
                case DeviceType.COMPORT:
                    comport = new Comport(devInfo, baudRate);
                    break;
            }

        }

        /// <summary>
        /// Each member repeats the constructor's switch, so adding a device type means adding a
        /// case here and in every member below.
        /// </summary>
        public int BytesToRead
        {
            get
            {
                switch (_devInfo.Type)
                {
                    case DeviceType.BLE: return ble.BytesToRead;

                    case DeviceType.BtClassic: return blc.BytesToRead;

                    case DeviceType.COMPORT: return comport.BytesToRead;
                    default: return 0;
                }
            }
        }

        public bool IsOpen
        {
            get
            {
                switch (_devInfo.Type)
                {
                    case DeviceType.BLE:
                        return ble.IsOpen;

                    case DeviceType.BtClassic:
                        return blc.IsOpen;

                    case DeviceType.COMPORT:
                        return comport.IsOpen;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// For a type with no case, this method, DiscardInBuffer and Dispose do nothing, because no
        /// connection exists to act on.
        /// </summary>
        public void Close()
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    ble.Close();
                    break;

                case DeviceType.BtClassic:
                    blc.Close();
                    break;

                case DeviceType.COMPORT:
                    comport.Close();
                    break;
            }
        }

        public void DiscardInBuffer()
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    ble.DiscardInBuffer();
                    break;

                case DeviceType.BtClassic:
                    blc.DiscardInBuffer();
                    break;

                case DeviceType.COMPORT:
                    comport.DiscardInBuffer();
                    break;
            }
        }

        public void Dispose()
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    ble.Dispose();
                    break;

                case DeviceType.BtClassic:
                    blc.Dispose();
                    break;

                case DeviceType.COMPORT:
                    comport.Dispose();
                    break;
            }
        }

        public string GetPortName()
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    return ble.GetPortName();

                case DeviceType.BtClassic:
                    return blc.GetPortName();

                case DeviceType.COMPORT:
                    return comport.GetPortName();
                // Returns an empty name when no connection exists.
                default: return "";
            }
        }

        public bool Open()
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    return ble.Open();

                case DeviceType.BtClassic:
                    return blc.Open();

                case DeviceType.COMPORT:
                    return comport.Open();
                // Reports failure instead of throwing when no connection exists.
                default: return false;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    return ble.Read(buffer, offset, count);

                case DeviceType.BtClassic:
                    return blc.Read(buffer, offset, count);

                case DeviceType.COMPORT:
                    return comport.Read(buffer, offset, count);
                default: return 0;
            }
        }

        /// <summary>
        /// Scanning is done by DevScanner with its own searcher objects; this wrapper does nothing
        /// here.
        /// </summary>
        public void Search()
        {
        }

        /// <summary>
        /// Passes offset and count through unchanged; how they are used depends on the chosen
        /// connection.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            switch (devInfo.Type)
            {
                case DeviceType.BLE:
                    return ble.Write(buffer, offset, count);

                case DeviceType.BtClassic:
                    return blc.Write(buffer, offset, count);

                case DeviceType.COMPORT:
                    return comport.Write(buffer, offset, count);
                default: return 0;
            }
        }
    }
}
