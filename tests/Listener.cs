#region Using directives

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using KTCommon;
using WarehouseServer;

#endregion

namespace Shipment.Tests
{
    public static class Listener
    {
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The warehouse server stand-in on a free loopback port, with the settings pointed at it
        /// and the user of the shipped config.
        /// </summary>
        public static Server StartServer()
        {
            Server server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "warehouse.json"));
            Settings.Server = "127.0.0.1";
            Settings.Port = server.Start(0);
            Settings.UserId = "kladovshik";
            Settings.Password = "1234";
            return server;
        }
    }
}
