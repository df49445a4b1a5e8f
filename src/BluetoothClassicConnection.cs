/*
 * Bridges a serial-port-style interface (Open, Read, Write, BytesToRead, Close) to a Bluetooth
 * serial-port (RFCOMM) connection. Open blocks while a pool thread pairs the device if needed and
 * connects. On success, two background loops start: one moves incoming chunks from the network
 * stream into a read queue, and the other sends the write queue to the stream one byte at a time.
 * Read and Write only touch those queues, so they return without waiting on the link. Close stops
 * the read loop, then the write loop, then closes the client. The two discovery methods fill
 * blcList with named devices, keyed by address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using RJCP.IO.Ports;

namespace BTCOM
{
    public class BluetoothClassicConnection : IDevComm
    {
        /// <summary>
        /// Filled by both discovery methods, which skip devices whose name is empty.
        /// </summary>
        public List<BluetoothDeviceInfo> blcList = new List<BluetoothDeviceInfo>();

        /// <summary>
        /// Filled by the read loop and emptied by Read and DiscardInBuffer. Because it is a
        /// concurrent queue, caller threads and the background loops share it without locks.
        /// </summary>
        private readonly ConcurrentQueue<byte> _readQueue = new ConcurrentQueue<byte>();
        /// <summary>
        /// Filled by Write and drained by the write loop; bytes still queued when the loop stops
        /// stay here.
        /// </summary>
        private readonly ConcurrentQueue<byte> _writeQueue = new ConcurrentQueue<byte>();

        private bool disposed;
        private DevComm devComm;
        private string _mac;
        private string _portName;
        private bool _isOpen;
        private NetworkStream _bluetoothClassicStream;
        public BluetoothClient Client;
        public int BytesToRead => _readQueue.Count;
        private CancellationTokenSource _readCancellationTokenSource;
        private CancellationTokenSource _cancellationTokenSource;

        private Task _writeTask;
        /// <summary>
        /// Polled by the write loop, which exits after its current write or delay once this is
        /// true.
        /// </summary>
        private bool _writeTaskStop = false;
        private Task _readTask;

        public bool IsOpen => _isOpen;
        public DevInfo devInfo { get; private set; }

        public BluetoothClassicConnection()
        {
            Client = new BluetoothClient();
        }

        /// <summary>
        /// Keeps the device and its address as text, so the connect step can compare it with the
        /// addresses of paired devices.
        /// </summary>
        public BluetoothClassicConnection(DevInfo devInfo, int baudRate)
        {
            this.devInfo = devInfo;
            if (devInfo != null)
            {
                _mac = devInfo.DeviceBtClassicInfo.DeviceAddress.ToString();
            }
        }

        /// <summary>
        /// Repeats discovery with a new client on each pass, adding a device only if its address is
        /// not listed yet and its name is not empty, so the list only grows.
        /// </summary>
        public async Task BtClassicSearchStart(string tag)
        {
            while (true)
            {
                BluetoothClient client = new BluetoothClient();
                var deviceList = await Task.Run(() => client.DiscoverDevices());
                client.Close();
                foreach (var device in deviceList)
                {
                    if (blcList.Any(b => b.DeviceAddress == device.DeviceAddress)) continue;
                    if (device.DeviceName == "") continue;
                    blcList.Add(device);
                }
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task. Any exception from connecting
        /// or starting the loops leaves _isOpen false, which Open reports as failure.
        /// </summary>
        private Task BtClassicConn()
        {
            Client = new BluetoothClient();
            // 페어링 되어 있는지 체크
            if (!Client.PairedDevices.Any(x => x.DeviceAddress.ToString() == _mac))
            {
                BluetoothSecurity.PairRequest(devInfo.DeviceBtClassicInfo.DeviceAddress, "1234");
            }

            try
            {
                Client.Connect(devInfo.DeviceBtClassicInfo.DeviceAddress, BluetoothService.SerialPort);
                // The stream must be assigned before the loops start, because both loops read
                // _bluetoothClassicStream.
                _bluetoothClassicStream = Client.GetStream();
                _isOpen = true;
                StartReadTask();
                StartWriteTask();
                Trace.WriteLine("Connected.");
            }
            catch
            {
                _isOpen = false;
                Trace.WriteLine("Connection Failed.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Each pass reads up to 4096 bytes with a 100 ms timeout linked to the stop token. For
        /// example, if 10 bytes arrive, read is 10 and those bytes are queued in order. Any
        /// exception other than cancellation ends the loop and is only logged, and so does a read
        /// of 0 bytes, which means the device closed the connection.
        /// </summary>
        private async Task ReadQueueAsync()
        {
            try
            {
                // Created before the first await, so it already exists when StartReadTask returns
                // and StopReadTask can cancel it.
                _readCancellationTokenSource = new CancellationTokenSource();

                while (!_readCancellationTokenSource.IsCancellationRequested)
                {
                    Console.WriteLine("ReadQueueAsync loop");
                    var readBuffer = new Byte[4096];
                    Console.WriteLine("ReadQueueAsync start");
                    var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
                    var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_readCancellationTokenSource.Token, timeoutTokenSource.Token);
                    try
                    {
                        var read = await _bluetoothClassicStream.ReadAsync(readBuffer, 0, readBuffer.Length, combinedTokenSource.Token);

                        Console.WriteLine("ReadQueueAsync end");
                        if (read > 0)
                        {
                            for (var i = 0; i < read; i++)
                            {
                                _readQueue.Enqueue(readBuffer[i]);
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                        // Only the stop token ends the loop; a timeout alone leads to another
                        // pass.
                        if (_readCancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                    finally
                    {
                        combinedTokenSource.Dispose();
                        timeoutTokenSource.Dispose();
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                Console.WriteLine("ReadQueueAsync was cancelled.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"ReadQueueAsync Exception : {e.Message}");
            }
        }

        public void StartReadTask()
        {
            _readTask = ReadQueueAsync();
        }

        /// <summary>
        /// Waits at most one second for the loop and logs any exception from the wait. The finally
        /// block always clears the task and disposes the token source, so the next start creates a
        /// new one.
        /// </summary>
        public void StopReadTask()
        {
            try
            {
                _readCancellationTokenSource?.Cancel();
                _readTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception e)
            {
                Console.WriteLine($"StopReadTask Exception: {e.Message}");
            }
            finally
            {
                _readTask = null;
                _readCancellationTokenSource?.Dispose();
                _readCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Sends one byte per WriteAsync call and waits about 1 ms whenever the queue is empty. A
        /// stream exception ends the loop and leaves the remaining bytes queued.
        /// </summary>
        private async Task WriteQueueAsync()
        {
            try
            {
                while (!_writeTaskStop)
                {
                    if (_writeQueue.TryDequeue(out byte value))
                    {
                        var valueBuffer = new Byte[] { value };
                        await _bluetoothClassicStream.WriteAsync(valueBuffer, 0, 1);
                    }
                    else
                    {
                        await Task.Delay(1);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"WriteQueueAsync Exception : {e.Message}");
            }
        }

        public void StartWriteTask()
        {
            // The flag is reset first, so a flag left by an earlier stop does not end the new loop
            // at once.
            _writeTaskStop = false;
            _writeTask = WriteQueueAsync();
        }

        public void StopWriteTask()
        {
            _writeTaskStop = true;
            // Waits up to 100 ms, then drops the reference whether or not the loop has finished.
            _writeTask?.Wait(100);
            _writeTask = null;
        }

        /// <summary>
        /// The loops are stopped before the client is closed, so they are told to stop while the
        /// stream is still usable. Bytes left in either queue are not cleared.
        /// </summary>
        public void Close()
        {
            StopReadTask();
            StopWriteTask();
            _isOpen = false;
            Client.Close();
            _bluetoothClassicStream = null;
        }

        /// <summary>
        /// Empties only the read queue; pending writes are untouched.
        /// </summary>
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
        /// The disposed flag makes repeated calls do nothing. An open connection is closed as by
        /// Close, and the finalizer path passes false, so it touches no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_isOpen)
                    {
                        Close();
                    }
                    if (devComm != null)
                    {
                        devComm.Dispose();
                        devComm = null;
                    }
                }

                disposed = true;
            }
        }

        ~BluetoothClassicConnection()
        {
            Dispose(false);
        }

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("blc");
            }
        }

        public string GetPortName()
        {
            return devInfo.DeviceBtClassicInfo.DeviceName;
        }

        /// <summary>
        /// Blocks until the connect step returns, then reports the _isOpen value it set.
        /// </summary>
        public bool Open()
        {
            Task.Run(BtClassicConn).Wait();

            return _isOpen;
        }

        /// <summary>
        /// Copies up to count bytes without waiting. For example, with 3 bytes queued and count 5,
        /// it fills buffer[offset] through buffer[offset+2] and returns 3; with an empty queue it
        /// returns 0.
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
        /// Blocks the calling thread. Each pass clears the list and refills it with named devices,
        /// so the list shows only the latest discovery. Cancellation is checked only between
        /// passes.
        /// </summary>
        public void Search()
        {
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                Client = new BluetoothClient();

                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var devices = Client.DiscoverDevices();

                    blcList.Clear();
                    foreach (var device in devices)
                    {
                        if (device.DeviceName != "")
                        {
                            blcList.Add(device);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void StopSearch()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Queues bytes from max(offset, 0) up to offset+count, stopping at the end of the buffer.
        /// For example, offset 1 and count 2 on a 4-byte buffer queue buffer[1] and buffer[2]. The
        /// write loop sends them later.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            for (var i = Math.Max(offset, 0); i < offset + count && i < buffer.Length; i++)
            {
                _writeQueue.Enqueue(buffer[i]);
            }
            return count;
        }
    }
}
