using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Stratum.Core
{
    /// <summary>Cuts a byte stream, however it arrives, into the messages Packet.Bytes() framed:
    /// an I32 length, then that many bytes. A frame cut short waits for the rest.</summary>
    public sealed class Framer
    {
        byte[] _buf = new byte[1024];
        int _n;

        public void Feed(byte[] buf, int n, List<byte[]> framesOut)
        {
            if (_n + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _n + n));
            Array.Copy(buf, 0, _buf, _n, n);
            _n += n;
            int p = 0;
            while (_n - p >= 4)
            {
                int len = BinaryPrimitives.ReadInt32LittleEndian(_buf.AsSpan(p));
                if (_n - p - 4 < len) break;
                framesOut.Add(_buf[(p + 4)..(p + 4 + len)]);    // a length below zero throws: the stream is unreadable
                p += 4 + len;
            }
            Array.Copy(_buf, p, _buf, 0, _n - p);
            _n -= p;
        }
    }
}
