/*
 * Connects to a server over TCP on a background thread. Each outgoing message is written as one
 * length-prefixed UTF-8 frame, and the incoming bytes are split back into whole frames. Connect
 * starts a thread that connects, stores the stream, raises OnConnect and then stays in Receive
 * until the connection ends. Send writes on the caller's thread and needs Connected first. Every
 * event goes through Raise, which runs it at once or posts it to the context captured at
 * construction. Close sets a flag that drops any event not yet run, including ones already posted.
 */
#region Using directives

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

#endregion

namespace KTCommon
{
    /// <summary>
    /// Disconnect is the starting value, and the one that a failed connect, the end of the stream,
    /// a read error and Close all return to.
    /// </summary>
    public enum ClientStatus
    {
        Disconnect,
        Connecting,
        Connect
    }

    /// <summary>
    /// One whole frame from the server, as BinaryWriter.Write(string) wrote it.
    /// </summary>
    public class ReceivedBuffer
    {
        private System.IO.Stream bufStream;

        /// <summary>
        /// The frame keeps its length prefix, so ReadString of a BinaryReader over BufStream reads
        /// the message back; the stream is read-only.
        /// </summary>
        public ReceivedBuffer(byte[] frame)
        {
            bufStream = new MemoryStream(frame, false);
        }

        public System.IO.Stream BufStream
        {
            get { return bufStream; }
        }
    }

    /// <summary>
    /// TCP client of the warehouse server. Each request and each response is one frame: a string
    /// written by BinaryWriter (its 7-bit encoded byte length, then UTF-8). The events are raised
    /// on the thread that created the client, when it has a synchronization context (a window's).
    /// </summary>
    public class Client
    {
        public delegate void OnConnectEventHandler(Client sender, bool connected);
        public delegate void OnConnectErrorEventHandler(Client sender, Exception ex);
        public delegate void OnSendEventHandler(Client sender, int sent);
        public delegate void OnRequestSentEventHandler(Client sender, int sent);
        public delegate void OnResponseReceivedEvendHandler(Client sender, ReceivedBuffer e);
        public delegate void OnDisconnectEventHandler(Client sender, SocketException ex);
        public delegate void OnErrorEventHandler(Client sender, SocketException ex);
        public delegate void OnStatusChangedEventHandler(ClientStatus status);

        public event OnConnectEventHandler OnConnect;
        public event OnConnectErrorEventHandler OnConnectError;
        public event OnSendEventHandler OnSend;
        public event OnRequestSentEventHandler OnRequestSent;
        public event OnResponseReceivedEvendHandler OnResponseReceived;
        public event OnDisconnectEventHandler OnDisconnect;
        public event OnErrorEventHandler OnError;
        public event OnStatusChangedEventHandler OnStatusChanged;

        /// <summary>
        /// Captured in the constructor, so a client made on a window's thread raises its events
        /// there; null when the creating thread had no context.
        /// </summary>
        private readonly SynchronizationContext context;
        private readonly int ownerThreadId;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private ClientStatus status = ClientStatus.Disconnect;
        /// <summary>
        /// Volatile because the receiving thread and posted callbacks read it while Close sets it
        /// from another thread.
        /// </summary>
        private volatile bool closed;

        public Client()
        {
            context = SynchronizationContext.Current;
            ownerThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public ClientStatus Status
        {
            get { return status; }
        }

        public bool Connected
        {
            get { return status == ClientStatus.Connect; }
        }

        /// <summary>
        /// Starts connecting and returns at once; OnConnect or OnConnectError tells the outcome.
        /// </summary>
        public void Connect(string server, int port)
        {
            // Cleared so that the events of this new connection are not dropped after an earlier
            // Close.
            closed = false;
            SetStatus(ClientStatus.Connecting);
            TcpClient connecting = new TcpClient();
            // The thread works on the local connecting, so nulling or replacing the field later
            // does not change which client it connects and reads.
            tcpClient = connecting;

            Thread thread = new Thread(delegate()
            {
                try
                {
                    connecting.Connect(server, port);
                }
                catch (Exception ex)
                {
                    Raise(delegate
                    {
                        SetStatus(ClientStatus.Disconnect);
                        if (OnConnectError != null)
                            OnConnectError(this, ex);
                    });
                    return;
                }

                // The stream is stored before OnConnect is raised, so a handler that calls Send
                // finds it set.
                stream = connecting.GetStream();
                Raise(delegate
                {
                    SetStatus(ClientStatus.Connect);
                    if (OnConnect != null)
                        OnConnect(this, true);
                });
                // Blocks this thread until the server closes or the read fails.
                Receive(stream);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Send(Request request)
        {
            Send(Json.Converter.Serialize(request));
        }

        public void Send(string message)
        {
            // While Connecting or after a disconnect, stream may be null, so Send throws instead
            // of writing.
            if (!Connected)
                throw new InvalidOperationException("Нет соединения с сервером!");

            MemoryStream frame = new MemoryStream();
            new BinaryWriter(frame, Encoding.UTF8).Write(message);
            // GetBuffer returns the whole internal array, which may be longer than what was
            // written, so only Length bytes go out; "abc" gives the prefix byte 3 plus three
            // bytes, so sent = 4.
            int sent = (int)frame.Length;
            stream.Write(frame.GetBuffer(), 0, sent);

            Raise(delegate
            {
                if (OnSend != null)
                    OnSend(this, sent);
                if (OnRequestSent != null)
                    OnRequestSent(this, sent);
            });
        }

        public void Close()
        {
            closed = true;
            // Set directly rather than through SetStatus, so Close raises no OnStatusChanged.
            status = ClientStatus.Disconnect;
            // Closing the socket ends the Read in Receive; since closed is already set, the events
            // that follow are dropped.
            if (tcpClient != null)
                tcpClient.Close();
            tcpClient = null;
            stream = null;
        }

        /// <summary>
        /// Reads until the server closes, raising OnResponseReceived once for every whole frame,
        /// however the bytes arrive.
        /// </summary>
        private void Receive(NetworkStream source)
        {
            // pending holds the bytes of a frame that has only partly arrived; it starts empty.
            byte[] buffer = new byte[8192];
            byte[] pending = new byte[0];
            try
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each read is appended to the leftover bytes, so a frame split across reads
                    // is seen whole: with 3 bytes pending from a 10-byte frame, the first frame
                    // now ends at offset 10.
                    byte[] joined = new byte[pending.Length + read];
                    Buffer.BlockCopy(pending, 0, joined, 0, pending.Length);
                    Buffer.BlockCopy(buffer, 0, joined, pending.Length, read);

                    int offset = 0;
                    int length;
                    while ((length = FrameLength(joined, offset)) > 0)
                    {
                        // frame is declared inside the loop, so each posted callback captures its
                        // own array when one read yields several frames.
                        byte[] frame = new byte[length];
                        Buffer.BlockCopy(joined, offset, frame, 0, length);
                        offset += length;
                        Raise(delegate
                        {
                            if (OnResponseReceived != null)
                                OnResponseReceived(this, new ReceivedBuffer(frame));
                        });
                    }

                    // What is left after the last whole frame, possibly a partial prefix, carries
                    // into the next read; it is empty when the read ended on a frame boundary.
                    pending = new byte[joined.Length - offset];
                    Buffer.BlockCopy(joined, offset, pending, 0, pending.Length);
                }

                // Read returning 0 means the server closed the connection; OnDisconnect then gets
                // a null exception.
                Raise(delegate
                {
                    SetStatus(ClientStatus.Disconnect);
                    if (OnDisconnect != null)
                        OnDisconnect(this, null);
                });
            }
            catch (Exception ex)
            {
                // A SocketException found as the inner exception is passed on; any other failure
                // is reported as ConnectionReset, so OnError never gets null.
                SocketException socketException = (ex.InnerException as SocketException) ?? new SocketException((int)SocketError.ConnectionReset);
                Raise(delegate
                {
                    SetStatus(ClientStatus.Disconnect);
                    if (OnError != null)
                        OnError(this, socketException);
                });
            }
        }

        /// <summary>
        /// The length of the whole frame that starts at offset (its length prefix included), or 0
        /// while it has not all arrived.
        /// </summary>
        private static int FrameLength(byte[] data, int offset)
        {
            // The prefix is a 7-bit encoded integer: the low seven bits of each byte, least
            // significant first, with the high bit set when another byte follows. For 200 the
            // prefix is 0xC8 0x01: the first byte gives 72 and continues, the second adds 128 for
            // 200. The frame is then 2 + 200 = 202 bytes, and 0 comes back until all 202 are
            // present.
            int length = 0;
            for (int i = 0; i < 5 && offset + i < data.Length; i++)
            {
                length |= (data[offset + i] & 0x7F) << (7 * i);
                if ((data[offset + i] & 0x80) == 0)
                    return offset + i + 1 + length <= data.Length ? i + 1 + length : 0;
            }
            // Also reached when the prefix is cut off at the end of data, or when offset equals
            // data.Length, which ends the frame loop in Receive.
            return 0;
        }

        /// <summary>
        /// Runs the handlers synchronously on the calling thread; Raise makes that the owner thread
        /// when there is a context.
        /// </summary>
        private void SetStatus(ClientStatus newStatus)
        {
            status = newStatus;
            if (OnStatusChanged != null)
                OnStatusChanged(newStatus);
        }

        private void Raise(Action action)
        {
            if (closed)
                return;

            // Without a context, or when already on the owner thread, the action runs at once on
            // the current thread; for events from Receive that is the background thread.
            if (context == null || Thread.CurrentThread.ManagedThreadId == ownerThreadId)
                action();
            else
                context.Post(delegate
                {
                    // Checked again because Close may run between the post and the callback.
                    if (!closed)
                        action();
                }, null);
        }
    }
}
