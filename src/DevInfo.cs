/*
 * Describes one found device: a display name, its kind, and the platform record for that kind.
 * DevScanner fills only the record that matches Type and leaves the other two null. The
 * parameterless constructor gives an empty name and the NONE type, which the factory rejects.
 */
using InTheHand.Net.Sockets;
using System;
using Windows.Devices.Enumeration;
using RJCP.IO.Ports;

namespace BTCOM
{
    public enum DeviceType { BLE, BtClassic, COMPORT, NONE }

    public class DevInfo
    {
        public string Name { get; set; }
        public DeviceType Type { get; set; }

        public DeviceInformation DeviceBLEInfo { get; set; }
        public BluetoothDeviceInfo DeviceBtClassicInfo { get; set; }

        public PortDescription DeviceComportInfo { get; set; }

        public DevInfo() {
            Name = "";
            Type = DeviceType.NONE;
            DeviceBLEInfo = null;
            DeviceBtClassicInfo = null;
            DeviceComportInfo = null;
        }

        public DevInfo(string name, DeviceType type, DeviceInformation deviceBLEInfo, BluetoothDeviceInfo deviceBtClassicInfo, PortDescription deviceComportInfo)
        {
            Name = name;
            Type = type;
            DeviceBLEInfo = deviceBLEInfo;
            DeviceBtClassicInfo = deviceBtClassicInfo;
            DeviceComportInfo = deviceComportInfo;
        }
    }
}
