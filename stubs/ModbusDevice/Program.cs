// Stand-in device program: ModbusDevice [<loopback address>:]<port> <data file> [<data file> ...]
// serves Modbus TCP on 127.0.0.1 or the given 127.x.y.z address (port 0: a free one, printed). Lines on stdin: "set <unit> <table> <address> <value>",
// "get <unit> <table> <address>", "quit". Without stdin it serves until killed.
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace ModbusDevice
{
    /// <summary>
    /// Returns 2 on too few arguments or a non-loopback address. Otherwise it serves and handles
    /// stdin lines, printing any format, overflow or argument error and reading on, then sleeps
    /// forever once input ends.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ModbusDevice [<loopback address>:]<port> <data file> [<data file> ...]");
                return 2;
            }

            var endPoint = args[0].Split(':');
            var address = endPoint.Length == 2 ? IPAddress.Parse(endPoint[0]) : IPAddress.Loopback;
            if (!IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("only loopback addresses are served");
                return 2;
            }
            using var server = new ModbusDeviceServer(args.Skip(1).ToArray()).Start(int.Parse(endPoint[^1]), address);
            Console.WriteLine($"listening on {address}:{server.Port}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (f.Length == 5 && f[0] == "set")
                        server.Set(byte.Parse(f[1]), f[2], ushort.Parse(f[3]), (ushort)int.Parse(f[4]));
                    else if (f.Length == 4 && f[0] == "get")
                        Console.WriteLine(server.Get(byte.Parse(f[1]), f[2], ushort.Parse(f[3]))?.ToString() ?? "unset");
                    else if (f.Length == 1 && f[0] == "quit")
                        return 0;
                    else if (f.Length > 0)
                        Console.WriteLine("commands: set <unit> <table> <address> <value> | get <unit> <table> <address> | quit");
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    Console.WriteLine(e.Message);
                }
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
