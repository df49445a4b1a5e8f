/*
 * One test a job, through the library as a caller uses it, with TCP peers playing the devices.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using RJCP.IO.Ports;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;
using static BTCOM.Tests.Devices;

namespace BTCOM.Tests
{
    public class DevCommTests
    {
        /// <summary>
        /// Write reaches the peer, also from an offset, what the peer sends comes back through
        /// BytesToRead and Read at the offset asked for, and DiscardInBuffer empties what is left.
        /// </summary>
        static void RoundTrip(IDevComm devComm, Peer peer)
        {
            Assert.Equal(5, devComm.Write(Encoding.ASCII.GetBytes("hello"), 0, 5));
            Assert.Equal("hello", peer.Receive(5));
            // Offset 1 and count 2 of "<hi>" must send just "hi", so an offset ignored or
            // miscounted shows up here.
            Assert.Equal(2, devComm.Write(Encoding.ASCII.GetBytes("<hi>"), 1, 2));
            Assert.Equal("hi", peer.Receive(2));

            peer.Send("world");
            Assert.True(WaitFor(() => devComm.BytesToRead == 5));
            byte[] buffer = new byte[8];
            // Five bytes are waiting and six are asked for at offset 2, so Read must return 5 and
            // fill buffer[2] to buffer[6]; 2 + 6 equals the buffer's length of 8.
            Assert.Equal(5, devComm.Read(buffer, 2, 6));
            Assert.Equal("world", Encoding.ASCII.GetString(buffer, 2, 5));

            peer.Send("more");
            Assert.True(WaitFor(() => devComm.BytesToRead == 4));
            devComm.DiscardInBuffer();
            Assert.Equal(0, devComm.BytesToRead);
        }

        [Fact]
        public void PortSearchTakesDescriptionsFromTheDeviceManager()
        {
            Use("com COM3 5003 USB Serial Port");
            AddPort(@"\Device\Serial0", "COM3");
            AddPort(@"\Device\Serial1", "COM4");

            PortDescription[] ports = new Comport(null, 0).GetPortDescriptions2();

            Assert.Equal("USB Serial Port", ports.Single(p => p.Port == "COM3").Description);
            // COM4 has no com line to take a name from, so its description is expected to be the
            // empty string.
            Assert.Equal("", ports.Single(p => p.Port == "COM4").Description);
        }

        [Fact]
        public void ComportThroughTheFactoryTalksToTheDevice()
        {
            using (Peer peer = new Peer())
            {
                Use($"com COM7 {peer.Port} Test Port");
                DevInfo devInfo = new DevInfo("COM7|Test Port", DeviceType.COMPORT, null, null, new PortDescription("COM7", "Test Port"));
                IDevComm devComm = DevCommFactory.CreateDevComm(devInfo, 115200);

                Assert.True(devComm.Open());
                Assert.Equal("COM7", devComm.GetPortName());
                RoundTrip(devComm, peer);
                devComm.Close();
                Assert.False(devComm.IsOpen);
                devComm.Dispose();
            }
        }

        [Fact]
        public async Task BluetoothClassicSearchListsNamedDevices()
        {
            // The second line has no name and is expected to be left out, and the third's
            // lowercase address comes back uppercase because BluetoothAddress prints with X12.
            Use("classic 00:1A:7D:DA:71:13 5001 HC-06", "classic 00:1A:7D:DA:71:15 5002", "classic 00:1a:7d:da:71:16 5003 Other");
            BluetoothClassicConnection blc = new BluetoothClassicConnection();

            Task search = Task.Run(() => blc.Search());
            Assert.True(WaitFor(() => blc.blcList.Count > 0));
            blc.StopSearch();

            // WhenAny yields the search task only if Search returned within five seconds after
            // StopSearch.
            Assert.Same(search, await Task.WhenAny(search, Task.Delay(5000)));
            Assert.Equal(new[] { "HC-06|00:1A:7D:DA:71:13", "Other|00:1A:7D:DA:71:16" }, blc.blcList.Select(d => d.DeviceName + "|" + d.DeviceAddress));

            // The other discovery returns at once and goes on in the background.
            BluetoothClassicConnection grower = new BluetoothClassicConnection();
            // The call must return within five seconds, with the list filling in afterwards.
            Assert.True(Task.Run(() => { grower.BtClassicSearchStart(""); }).Wait(5000));
            Assert.True(WaitFor(() => grower.blcList.Count == 2));
        }

        [Fact]
        public void BluetoothClassicThroughTheFactoryPairsAndTalks()
        {
            using (Peer peer = new Peer(), other = new Peer())
            {
                // ClosedPort gives the Silent device a port with no listener, so its Connect
                // throws and the Open at the end must fail.
                Use($"classic 00:1A:7D:DA:71:13 {peer.Port} HC-06", $"classic 00:1A:7D:DA:71:14 {Peer.ClosedPort()} Silent", $"classic 00:1A:7D:DA:71:15 {other.Port} HC-05");
                var found = new BluetoothClient().DiscoverDevices();
                DevInfo Info(string name) => new DevInfo("BT:" + name, DeviceType.BtClassic, null, found.Single(d => d.DeviceName == name), null);
                IDevComm devComm = DevCommFactory.CreateDevComm(Info("HC-06"));

                Assert.True(devComm.Open());
                // PairedDevices lists only addresses paired through BluetoothSecurity.PairRequest
                // in this process, so this proves that Open paired.
                Assert.Contains(new BluetoothClient().PairedDevices, d => d.DeviceName == "HC-06");
                Assert.Equal("HC-06", devComm.GetPortName());
                RoundTrip(devComm, peer);

                // When the device hangs up, the read loop ends instead of reading again and again.
                TextWriter stdout = Console.Out;
                StringWriter log = new StringWriter();
                // Console output is captured for half a second after the peer goes, so a read loop
                // that keeps failing would leave its message in the log.
                Console.SetOut(log);
                peer.Dispose();
                Thread.Sleep(500);
                Console.SetOut(stdout);
                Assert.DoesNotContain("ReadQueueAsync loop", log.ToString());
                devComm.Close();
                Assert.False(devComm.IsOpen);

                // DevComm hands the device on, and its Dispose closes the link.
                IDevComm wrapped = new DevComm(Info("HC-05"), 9600);
                Assert.True(wrapped.Open());
                wrapped.Dispose();
                // The test expects the wrapped Dispose to leave a single zero byte at the peer
                // before the link closes.
                Assert.Equal("\0", other.Receive(1));

                Assert.False(DevCommFactory.CreateDevComm(Info("Silent")).Open());
            }
        }

        [Fact]
        public async Task BleThroughTheFactoryTalksToTheDevice()
        {
            using (Peer peer = new Peer())
            {
                // The line's address becomes DeviceInformation.Id, which BleComm passes to
                // FromIdAsync, and its name becomes DeviceBLEInfo.Name, which GetPortName returns.
                Use($"le BluetoothLE#BluetoothLE00:1a:7d:da:71:14 {peer.Port} Nordic UART");
                DeviceInformation info = (await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector())).Single();
                DevInfo devInfo = new DevInfo("LE:" + info.Name, DeviceType.BLE, info, null, null);
                IDevComm devComm = DevCommFactory.CreateDevComm(devInfo);

                Assert.True(devComm.Open());
                Assert.Equal("Nordic UART", devComm.GetPortName());
                RoundTrip(devComm, peer);
                devComm.Close();
                Assert.False(devComm.IsOpen);
                devComm.Dispose();
                using (IDevComm wrapped = new DevComm(devInfo, 9600))
                    Assert.True(wrapped.Open());

                Use();
                // The test expects Open to fail once Use is given no lines; in that case
                // FromIdAsync finds no matching le line and returns null.
                Assert.False(DevCommFactory.CreateDevComm(devInfo).Open());
            }
        }

        [Fact]
        public void ScannerMergesTheThreeSearches()
        {
            Use("classic 00:1A:7D:DA:71:13 5001 HC-06", "le BluetoothLE#BluetoothLE00:1a:7d:da:71:14 5002 Nordic UART", "com COM3 5003 USB Serial Port");
            AddPort(@"\Device\Serial0", "COM3");
            DevScanner scanner = new DevScanner();
            // Names are built as LE: or BT: plus the device name, or as the port itself; after the
            // bar comes the id, address or description.
            string[] expected = { "LE:Nordic UART|BluetoothLE#BluetoothLE00:1a:7d:da:71:14", "BT:HC-06|00:1A:7D:DA:71:13", "COM3|USB Serial Port" };

            scanner.ScanStart();
            Assert.True(scanner.IsScanning());
            Assert.True(WaitFor(() => expected.All(name => scanner.GetDeviceList().Any(d => d.Name == name))));
            scanner.ScanStop();

            Assert.False(scanner.IsScanning());
            // The types are read in the order of expected, so the string pins the type of each
            // kind of device.
            Assert.Equal("BLE BtClassic COMPORT", string.Join(" ", expected.Select(name => scanner.GetDeviceList().First(d => d.Name == name).Type)));
        }

        [Fact]
        public void FactoryRefusesADeviceOfNoType()
        {
            // A DevInfo built with no arguments carries no usable type, and the factory must throw
            // rather than pick one.
            Assert.Throws<ArgumentException>(() => DevCommFactory.CreateDevComm(new DevInfo()));
        }

        [Fact]
        public async Task TimeoutAfterGivesTheResultInTimeAndThrowsLate()
        {
            Assert.Equal(42, await Task.FromResult(42).TimeoutAfter(TimeSpan.FromSeconds(5)));
            // The continuation finishes after about 2000 ms, long past the 50 ms limit, so
            // TimeoutAfter must throw instead of waiting for 42.
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(2000).ContinueWith(_ => 42).TimeoutAfter(TimeSpan.FromMilliseconds(50)));
        }
    }
}
