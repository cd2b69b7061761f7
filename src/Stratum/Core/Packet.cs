using System;
using System.Buffers.Binary;
using System.Text;
using Stratum.Core.Net;

namespace Stratum.Core
{
    /// <summary>
    /// One message being written: its id, then the values in order, little-endian. Strings are a
    /// U16 byte count and UTF-8; a slot is its item ("" when empty), count and wear; a list of
    /// stacks is a U16 count and the slots. Bytes() puts an I32 length in front, ready for the socket.
    /// </summary>
    public sealed class Packet
    {
        byte[] _b = new byte[32];
        int _n = 4;                         // the length goes in front once the message is done

        public Packet(Msg id) => U8((byte)id);

        Span<byte> Grow(int k)
        {
            if (_n + k > _b.Length) Array.Resize(ref _b, Math.Max(_b.Length * 2, _n + k));
            _n += k;
            return _b.AsSpan(_n - k, k);
        }

        public Packet U8(byte v) { Grow(1)[0] = v; return this; }
        public Packet U16(int v) { BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), (ushort)v); return this; }
        public Packet I32(int v) { BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v); return this; }
        public Packet F32(float v) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), v); return this; }
        public Packet Bool(bool v) => U8(v ? (byte)1 : (byte)0);
        public Packet Str(string s) { var b = Encoding.UTF8.GetBytes(s); U16(b.Length); b.CopyTo(Grow(b.Length)); return this; }
        public Packet Slot(Stack s) => Str(s.Empty ? "" : s.Item).I32(s.Count).I32(s.Wear);
        public Packet Stacks(Stack[] s) { U16(s.Length); foreach (var x in s) Slot(x); return this; }

        public byte[] Bytes() { BinaryPrimitives.WriteInt32LittleEndian(_b, _n - 4); return _b[.._n]; }
    }
}
