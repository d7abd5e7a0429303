// Stand-in for the Windows Runtime's Windows.Storage.Streams: readers and writers over a socket link
// or a byte buffer. Only the members that FenviRix calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Networking.Sockets;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions
    {
        Partial = 1
    }

    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    /// <summary>
    /// A load takes the next chunk that the link holds, however short (as with Partial).
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        private readonly SocketLink source;
        private byte[] buffer = new byte[0];
        private int position;

        public DataReader(IInputStream inputStream)
        {
            source = (SocketLink)inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public uint UnconsumedBufferLength
        {
            get { return (uint)(buffer.Length - position); }
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(null) { buffer = ((ByteBuffer)buffer).Bytes };
        }

        public async Task<uint> LoadAsync(uint count)
        {
            // Replaces the buffer, dropping any unconsumed bytes, whereas Windows appends the
            // loaded bytes after those still unread.
            buffer = await source.Read();
            position = 0;
            return (uint)buffer.Length;
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(buffer, position, value, 0, value.Length);
            position += value.Length;
        }

        /// <summary>
        /// Does nothing in this stub, while disposing a Windows DataReader also closes the stream
        /// it reads from.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly SocketLink target;
        private readonly List<byte> bytes = new List<byte>();

        public DataWriter()
        {
        }

        public DataWriter(IOutputStream outputStream)
        {
            target = (SocketLink)outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public Task<uint> StoreAsync()
        {
            byte[] data = bytes.ToArray();
            bytes.Clear();
            target.Write(data);
            return Task.FromResult((uint)data.Length);
        }

        public IBuffer DetachBuffer()
        {
            ByteBuffer buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}
