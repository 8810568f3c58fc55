/*
 * Checks that Client cuts a raw TCP stream back into whole BinaryWriter strings. A listener on a
 * free loopback port accepts the client, then sends one frame in three delayed writes and two
 * frames in a single write. Each frame must come out of OnResponseReceived as its own buffer, in
 * order.
 */
#region Using directives

using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KTCommon;
using Xunit;

#endregion

namespace Shipment.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// BinaryWriter puts a 7-bit encoded length before the UTF-8 bytes, the same framing that
        /// BinaryReader.ReadString reads back.
        /// </summary>
        private static byte[] Frame(string text)
        {
            MemoryStream frame = new MemoryStream();
            new BinaryWriter(frame, Encoding.UTF8).Write(text);
            return frame.ToArray();
        }

        [Fact]
        public void ReadsAFrameThatArrivesInPiecesAndTwoInOneRead()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BlockingCollection<string> received = new BlockingCollection<string>();
            Client client = new Client();
            client.OnResponseReceived += delegate(Client sender, ReceivedBuffer e)
            {
                received.Add(new BinaryReader(e.BufStream, Encoding.UTF8).ReadString());
            };
            client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);

            // The 100 'ж' characters take 200 UTF-8 bytes, so the length prefix needs two bytes
            // and the first one-byte write splits the prefix itself; the frame is 202 bytes, sent
            // as 1, 50 and 151.
            string longText = new string('ж', 100);
            byte[] pieces = Frame(longText);
            byte[] two = Frame("второй");
            byte[] three = Frame("третий");
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                Stream stream = peer.GetStream();
                stream.Write(pieces, 0, 1);
                Thread.Sleep(100);
                stream.Write(pieces, 1, 50);
                Thread.Sleep(100);
                stream.Write(pieces, 51, pieces.Length - 51);
                Thread.Sleep(100);
                byte[] both = new byte[two.Length + three.Length];
                two.CopyTo(both, 0);
                three.CopyTo(both, two.Length);
                stream.Write(both, 0, both.Length);

                string text;
                // Each take waits at most 5000 ms, so a lost frame fails the test instead of
                // hanging it.
                Assert.True(received.TryTake(out text, 5000));
                Assert.Equal(longText, text);
                Assert.True(received.TryTake(out text, 5000));
                Assert.Equal("второй", text);
                Assert.True(received.TryTake(out text, 5000));
                Assert.Equal("третий", text);
            }
            client.Close();
            listener.Stop();
        }
    }
}
