/*
 * Not a stand-in of its own: the part that the stand-ins in this folder share. It reads the
 * settings file named by BTCOM_DEVICES, which says which TCP peer on this machine plays each
 * device, connects to those peers and hands on what they send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    internal class StubDevice
    {
        public string Address { get; private set; }
        public int Port { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The lines of one kind (classic, le, com), read anew on each call: kind, address, TCP
        /// port, then the name. An unset variable or a missing file means no devices, and a line
        /// whose first character is # is a comment.
        /// </summary>
        public static List<StubDevice> Read(string kind)
        {
            string path = Environment.GetEnvironmentVariable("BTCOM_DEVICES");
            List<StubDevice> devices = new List<StubDevice>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return devices;

            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || parts[0].StartsWith("#") || parts[0] != kind)
                    continue;
                devices.Add(new StubDevice { Address = parts[1], Port = int.Parse(parts[2]), Name = parts.Length > 3 ? parts[3].Trim() : "" });
            }
            return devices;
        }

        /// <summary>
        /// Throws SocketException when no peer listens on the device's port.
        /// </summary>
        public TcpClient Connect()
        {
            return new TcpClient(IPAddress.Loopback.ToString(), Port);
        }

        /// <summary>
        /// Hands each chunk that the peer sends to received, on a background thread, until either
        /// side closes the connection.
        /// </summary>
        public static void StartReading(Stream stream, Action<byte[]> received)
        {
            new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        received(buffer.Take(count).ToArray());
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }
    }
}
