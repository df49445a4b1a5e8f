/*
 * What the tests play devices with: a settings file of the test's own (BTCOM_DEVICES), a registry
 * folder of their own (MONO_REGISTRY_PATH) and a TCP peer. Both variables are process-wide, so the
 * tests run one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BTCOM.Tests
{
    static class Devices
    {
        static Devices()
        {
            // Set before the first registry use in this process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "btcom-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Use(params string[] lines)
        {
            string path = Path.Combine(NewFolder(), "devices");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("BTCOM_DEVICES", path);
        }

        public static void AddPort(string device, string port)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                key.SetValue(device, port);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }
    }

    /// <summary>
    /// Plays one device: takes the connection that the library opens to it.
    /// </summary>
    class Peer : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient _client;

        public Peer()
        {
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// A port on which nothing listens.
        /// </summary>
        public static int ClosedPort()
        {
            using (Peer peer = new Peer())
                return peer.Port;
        }

        NetworkStream Stream()
        {
            if (_client == null)
            {
                _client = _listener.AcceptTcpClient();
                _client.ReceiveTimeout = 5000;
            }
            return _client.GetStream();
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Stream().Write(bytes, 0, bytes.Length);
        }

        public string Receive(int count)
        {
            byte[] bytes = new byte[count];
            for (int n = 0, read = -1; n < count && read != 0; n += read)
                read = Stream().Read(bytes, n, count - n);
            return Encoding.ASCII.GetString(bytes);
        }

        public void Dispose()
        {
            _client?.Close();
            _listener.Stop();
        }
    }
}
