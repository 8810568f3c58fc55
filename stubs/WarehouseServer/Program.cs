// Starts the warehouse server stand-in: WarehouseServer.exe [port] [data file].

using System;
using System.IO;
using System.Threading;

namespace WarehouseServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5025;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "warehouse.json");
            port = new Server(dataFile).Start(port);
            Console.WriteLine("Склад слушает 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
