/*
 * Runs the BLE, classic Bluetooth and serial searches in the background and merges their results
 * into one list of DevInfo. Each searcher keeps its own list, and GetDeviceList reads all three
 * when it is called, so it reflects the latest finished rounds.
 */
using System.Collections.Generic;
using InTheHand.Net.Sockets;
using Windows.Devices.Enumeration;
using System.Threading.Tasks;
using RJCP.IO.Ports;

namespace BTCOM
{
    public class DevScanner
    {
        private bool isScanning = false;
        private readonly BleComm ble = new BleComm();
        private readonly BluetoothClassicConnection blc = new BluetoothClassicConnection();
        /// <summary>
        /// A Comport with no device, used only for its port search.
        /// </summary>
        private readonly Comport comport = new Comport(null,0);

        private readonly List<DevInfo> devList = new List<DevInfo>();

        public DevScanner() { }

        public void ScanStart()
        {
            if (!isScanning)
            {
                isScanning = true;

                // Each search loops on a thread-pool thread until ScanStop, and exceptions they
                // throw are not observed here.
                _ = Task.Run(() => ble.Search());
                _ = Task.Run(() => comport.Search());
                _ = Task.Run(() => blc.Search());

            }
        }

        public void ScanStop()
        {
            if (isScanning)
            {
                isScanning = false;
                ble.StopSearch();
                comport.StopSearch();
                blc.StopSearch();
            }
        }

        public void ScanResume()
        {
            ScanStart();
        }

        public bool IsScanning()
        {
            return isScanning;
        }

        /// <summary>
        /// Returns the same list object on every call, cleared and refilled, so a caller that keeps
        /// it sees it change on the next call. Entries with empty names are skipped.
        /// </summary>
        public List<DevInfo> GetDeviceList()
        {
            // 리스트 비우기
            devList.Clear();

            foreach (DeviceInformation info in ble._deviceList)
            {
                if (info.Name.Length > 0)
                    devList.Add(new DevInfo("LE:" + info.Name +"|" + info.Id, DeviceType.BLE, info, null, null));
            }

            foreach (BluetoothDeviceInfo info in blc.blcList)
            {
                if (info.DeviceName.Length > 0)
                    devList.Add(new DevInfo("BT:" + info.DeviceName+ "|" + info.DeviceAddress, DeviceType.BtClassic, null,info, null));
            }

            foreach (PortDescription info in comport.ports)
            {
                if (info.Port.Length > 0)
                    devList.Add(new DevInfo(info.Port + "|" + info.Description, DeviceType.COMPORT, null, null, info));
            }
            return devList;
        }
    }
}
