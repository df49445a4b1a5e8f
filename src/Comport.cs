/*
 * Wraps one serial port behind IDevComm and keeps two byte queues between the caller and the port.
 * The port's DataReceived handler moves every byte the driver holds into the read queue, and Read
 * takes bytes from that queue without blocking. Write only fills the write queue; a background
 * loop started by Open sends that queue one byte at a time. Close and Dispose stop the loop before
 * the stream is closed. The same class also acts as a port scanner, where Search rebuilds the
 * ports list every five seconds from the registry and the device manager.
 */
using RJCP.IO.Ports;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BTCOM
{
    public class Comport : IDevComm
    {
        private bool _disposed = false;

        public SerialPortStream SerialStream;
        /// <summary>
        /// Counts bytes the receive handler has already moved into the read queue, not bytes still
        /// held by the driver.
        /// </summary>
        public int BytesToRead => _readQueue.Count;

        public bool IsOpen => SerialStream.IsOpen;

        public int baudRate => SerialStream.BaudRate;

        public DevInfo devInfo { get; private set; }

        public List<PortDescription> ports = new List<PortDescription>();

        private readonly ConcurrentQueue<byte> _readQueue = new ConcurrentQueue<byte>(); // 시리얼 포트에서 수신한 데이터를 저장하는 큐
        private readonly ConcurrentQueue<byte> _writeQueue = new ConcurrentQueue<byte>(); // 시리얼 포트에서 발신할 데이터를 임시 저장할 큐, Async

        private CancellationTokenSource _cancellationSearchTokenSource;
        private CancellationTokenSource _cancellationWriteTokenSource;
        Task _writeTask;

        public Comport(DevInfo devInfo, int baudRate)
        {
            // A null devInfo gives an unconfigured stream with no receive handler and leaves
            // devInfo null, which is enough for Search and GetPortDescriptions2 but not for
            // talking to a device.
            if (devInfo == null)
            {
                SerialStream = new SerialPortStream();
                return;
            }

            this.devInfo = devInfo;

            // The framing is fixed at 8 data bits, no parity and one stop bit; only the port name
            // and the baud rate vary.
            SerialStream = new SerialPortStream(devInfo.DeviceComportInfo.Port, baudRate, 8, Parity.None, StopBits.One);

            // 시리얼 포트에서 수신 이벤트가 발생했을 때 호출되는 이벤트 핸들러
            SerialStream.DataReceived += (s, e) =>
            {
                // The buffer is sized from BytesToRead when the event fires, so one event moves
                // every byte available at that moment into the queue, in arrival order.
                byte[] _buf = new byte[SerialStream.BytesToRead];
                SerialStream.Read(_buf, 0, _buf.Length);
                foreach (byte data in _buf)
                {
                    _readQueue.Enqueue(data);// readQueue에 수신 데이터 저장
                }
            };
        }

        /// <summary>
        /// Runs until the write token is cancelled or a write throws. Each pass sends at most one
        /// byte, so a 10-byte Write takes ten passes. The 10 ms delay runs only when the queue is
        /// empty, so the loop does not spin while idle.
        /// </summary>
        private async Task WriteQueueAsync()
        {
            try
            {
                while (!_cancellationWriteTokenSource.Token.IsCancellationRequested)
                {
                    Console.WriteLine("Comport WriteQueueAsync : " + _writeQueue.Count);
                    if (_writeQueue.TryDequeue(out byte b))
                    {
                        byte[] d = new byte[] { b };
                        Console.WriteLine("Comport Write send: " + b);
                        await SerialStream.WriteAsync(d, 0, 1);
                        Console.WriteLine("WriteQueueAsync 1");
                    }

                    if (_writeQueue.IsEmpty) {
                        Console.WriteLine("WriteQueueAsync 2");
                        await Task.Delay(10);
                        Console.WriteLine("WriteQueueAsync 3");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop, and bytes queued afterwards stay in the queue until
                // StartWriteTask runs again.
                Console.WriteLine("WriteQueueAsync Exception : " + ex.Message);
            }
        }

        public void StartWriteTask()
        {
            // A fresh token source is made on every start, because a cancelled source cannot be
            // reset.
            _cancellationWriteTokenSource = new CancellationTokenSource();
            _writeTask = WriteQueueAsync();
        }

        public void StopWriteTask()
        {
            _cancellationWriteTokenSource?.Cancel();
            // Waits at most 100 ms for the loop to notice the cancellation, which it checks at the
            // top of each pass.
            _writeTask?.Wait(100);
            _writeTask = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The write loop is stopped before the stream is closed and released, so it
                    // does not keep using the stream.
                    StopWriteTask();

                    DiscardInBuffer();
                    if (SerialStream != null)
                    {
                        if (SerialStream.IsOpen)
                            SerialStream.Close();
                        SerialStream.Dispose();
                        SerialStream = null;
                    }
                }

                // On the finalizer path only this flag is set; the stream is released only when
                // Dispose() is called.
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Comport()
        {
            Dispose(false);
        }

        public bool Open()
        {
            ThrowIfDisposed();
            // The port is opened before the write loop starts, so the loop's first write meets an
            // open stream.
            SerialStream.Open();
            StartWriteTask();
            return true;
        }

        public void Close()
        {
            ThrowIfDisposed();
            // Stops sending first, then drops unread input, then closes the port; bytes still
            // waiting in the write queue are kept.
            StopWriteTask();
            DiscardInBuffer();
            SerialStream.Close();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(Comport));
            }
        }

        public string GetPortName()
        {
            return devInfo.DeviceComportInfo.Port;
        }

        /// <summary>
        /// Only queues buffer[offset] up to buffer[offset+count-1] and returns count at once; the
        /// bytes are sent later by the write loop.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            foreach (byte data in buffer.Skip(offset).Take(count))
            {
                _writeQueue.Enqueue(data);
                Console.WriteLine("Comport Write : " + data + " count : " + _writeQueue.Count);
            }
            return count;
        }

        // readQueue 비우기
        public void DiscardInBuffer()
        {
            while (_readQueue.TryDequeue(out byte _)) ;
        }

        // readQueue에서 count개 만큼 데이터 pop
        public int Read(byte[] buffer, int offset, int count)
        {
            // Does not block: it copies up to count bytes starting at buffer[offset] and returns
            // how many it copied. For example, asking for 5 with 3 queued fills three slots and
            // returns 3, and an empty queue returns 0.
            int dataCount = 0;
            while (dataCount < count)
            {
                if (!_readQueue.TryDequeue(out byte data))
                {
                    break;
                }
                buffer[offset + dataCount] = data;
                dataCount++;
            }
            return dataCount;
        }

        public void Search()
        {
            // Blocks the calling thread until StopSearch is called. Cancellation is checked only
            // after each 5-second sleep, so a stop can take up to five seconds to take effect.
            _cancellationSearchTokenSource = new CancellationTokenSource();
            try
            {
                while (!_cancellationSearchTokenSource.Token.IsCancellationRequested)
                {
                    // COM 포트 검색 작업
                    PortDescription[] list = GetPortDescriptions2();
                    ports.Clear();
                    ports = list.ToList();

                    // 5초 대기
                    Thread.Sleep(5000);

                    // 만약 _cancellationSearchTokenSource.Token.IsCancellationRequested가 true면 검색을 중단
                    _cancellationSearchTokenSource.Token.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException)
            {
                // 취소가 요청된 경우의 예외 처리
            }
        }

        /// <summary>
        /// 검색 작업을 중지합니다.
        /// </summary>
        public void StopSearch()
        {
            _cancellationSearchTokenSource?.Cancel();
        }

        /// <summary>
        /// Adds Description and Manufacturer to ports already found in the registry, matching
        /// device manager entries by their PortName property. Devices that report a problem, or
        /// have no PortName, are skipped, and ports with no match keep an empty description.
        /// </summary>
        private static void QueryDevices(Dictionary<string, PortDescription> list)
        {
            foreach (RJCP.IO.DeviceMgr.DeviceInstance instance in RJCP.IO.DeviceMgr.DeviceInstance.GetList(RJCP.IO.DeviceMgr.LocateMode.Normal))
            {
                // Skips device manager entries that report a problem, so their ports keep an empty
                // description.
                if (instance.HasProblem) continue;

                string portName = instance.GetDeviceProperty("PortName") as string;
                PortDescription description;
                if (portName != null && list.TryGetValue(portName, out description))
                {
                    description.Description = instance.FriendlyName;
                    if (string.IsNullOrEmpty(description.Description))
                    {
                        // Falls back to DeviceDescription when the device has no friendly name.
                        description.Description = instance.DeviceDescription;
                    }
                    description.Manufacturer = instance.Manufacturer;
                }
            }
        }

        public PortDescription[] GetPortDescriptions2()
        {
            Dictionary<string, PortDescription> list = new Dictionary<string, PortDescription>();

            // Each value under this key maps a device name to a COM port name. The key is opened
            // read-only, and if it is absent the result is an empty array.
            using (Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false))
            {
                if (rKey != null)
                {
                    foreach (string name in rKey.GetValueNames())
                    {
                        string portName = rKey.GetValue(name) as string;
                        // Keyed by port name, so two registry entries that name the same port
                        // produce one description.
                        if (!list.ContainsKey(portName))
                        {
                            list.Add(portName, new PortDescription(portName, ""));
                        }
                    }
                }
            }
            QueryDevices(list);

            int index = 0;
            // The array order follows the dictionary's enumeration order, not the port numbers.
            PortDescription[] array = new PortDescription[list.Count];
            foreach (PortDescription pd in list.Values)
            {
                array[index++] = pd;
            }
            return array;
        }
    }
}
