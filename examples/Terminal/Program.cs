/*
 * Starts the library the way a caller would: scans for a few seconds and lists what it found,
 * opens the first device whose name holds the first argument, sends it the text and prints the
 * reply.
 *   Terminal <part of a device name> <text>
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BTCOM;

namespace Terminal
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Terminal <part of a device name> <text>");
                return 1;
            }

            DevScanner scanner = new DevScanner();
            scanner.ScanStart();
            Thread.Sleep(3000);
            var devices = scanner.GetDeviceList();
            foreach (DevInfo info in devices)
            {
                Console.WriteLine(info.Name);
            }

            DevInfo devInfo = devices.FirstOrDefault(d => d.Name.Contains(args[0]));
            if (devInfo == null)
            {
                Console.WriteLine("No device matches " + args[0]);
                return 1;
            }

            IDevComm devComm = DevCommFactory.CreateDevComm(devInfo);
            if (!devComm.Open())
            {
                Console.WriteLine("Could not open " + devComm.GetPortName());
                return 1;
            }

            byte[] text = Encoding.UTF8.GetBytes(args[1]);
            devComm.Write(text, 0, text.Length);
            try
            {
                Task.Run(async () =>
                {
                    while (devComm.BytesToRead == 0)
                        await Task.Delay(10);
                    return devComm.BytesToRead;
                }).TimeoutAfter(TimeSpan.FromSeconds(3)).Wait();

                // The first bytes are in; give the rest of the reply a moment.
                Thread.Sleep(300);
                byte[] reply = new byte[devComm.BytesToRead];
                int count = devComm.Read(reply, 0, reply.Length);
                Console.WriteLine("Reply from " + devComm.GetPortName() + ": " + Encoding.UTF8.GetString(reply, 0, count));
            }
            catch (AggregateException e) when (e.InnerException is TimeoutException)
            {
                Console.WriteLine("No reply from " + devComm.GetPortName() + " in time");
            }

            devComm.Close();
            scanner.ScanStop();
            return 0;
        }
    }
}
