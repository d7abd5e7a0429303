// Stand-in for the Windows Runtime's Windows.Networking and Windows.Networking.Sockets: a socket is a
// serial link to one of the stand-in's simulated bridges. Only the members that FenviRix calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BluetoothStandIn;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        internal readonly SimulatedBridge Bridge;

        internal HostName(SimulatedBridge bridge)
        {
            Bridge = bridge;
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocketInformation
    {
        public HostName RemoteAddress { get; internal set; }

        public string RemoteServiceName { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private SocketLink link;

        public StreamSocketInformation Information { get; } = new StreamSocketInformation();

        public IInputStream InputStream
        {
            get { return link; }
        }

        public IOutputStream OutputStream
        {
            get { return link; }
        }

        /// <summary>
        /// Fails as Winsock's "service not found" when the bridge is gone.
        /// </summary>
        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return Task.Run(() =>
            {
                if (!StandIn.Bridges.Contains(remoteHostName.Bridge))
                {
                    throw new COMException("No such service is known.", unchecked((int)0x8007277C));
                }
                link = new SocketLink(remoteHostName.Bridge);
                Information.RemoteAddress = remoteHostName;
                Information.RemoteServiceName = remoteServiceName;
            });
        }

        public void Dispose()
        {
            if (link != null)
            {
                link.Abort();
            }
        }
    }

    /// <summary>
    /// Both directions of an open socket: what the bridge sends waits here, one chunk a read, and
    /// an empty chunk tells that the bridge went away.
    /// </summary>
    internal sealed class SocketLink : IInputStream, IOutputStream
    {
        private readonly SimulatedBridge bridge;
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private TaskCompletionSource<byte[]> pending;

        internal SocketLink(SimulatedBridge bridge)
        {
            this.bridge = bridge;
            bridge.Connect(Deliver, () => Deliver(new byte[0]));
        }

        private void Deliver(byte[] chunk)
        {
            TaskCompletionSource<byte[]> reader;
            lock (chunks)
            {
                reader = pending;
                pending = null;
                if (reader == null)
                {
                    chunks.Enqueue(chunk);
                }
            }
            if (reader != null)
            {
                reader.SetResult(chunk);
            }
        }

        internal Task<byte[]> Read()
        {
            lock (chunks)
            {
                if (chunks.Count > 0)
                {
                    return Task.FromResult(chunks.Dequeue());
                }
                pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                return pending.Task;
            }
        }

        internal void Write(byte[] data)
        {
            bridge.Receive(data);
        }

        /// <summary>
        /// Closing the socket aborts a read that waits, as Windows does.
        /// </summary>
        internal void Abort()
        {
            bridge.Disconnect();
            TaskCompletionSource<byte[]> reader;
            lock (chunks)
            {
                reader = pending;
                pending = null;
            }
            if (reader != null)
            {
                reader.SetException(new COMException("The I/O operation has been aborted.", unchecked((int)0x800703E3)));
            }
        }
    }
}
