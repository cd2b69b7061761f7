/*
 * Every read moves one shared position forward, so callers must read each field in the sender's
 * order and type to stay aligned. Reading past the end throws instead of returning a value.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace Stratum.Core
{
    /// <summary>Reads a received frame back in the order and form Packet wrote it, the id first.</summary>
    public sealed class Reader
    {
        readonly byte[] _b;
        int _p;

        public Reader(byte[] frame) => _b = frame;

        /// <summary>
        /// Moves past k bytes first, then returns a view of them without copying.
        /// </summary>
        ReadOnlySpan<byte> Take(int k) { _p += k; return _b.AsSpan(_p - k, k); }

        public byte U8() => _b[_p++];
        public int U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public bool Bool() => U8() != 0;
        public string Str() => Encoding.UTF8.GetString(Take(U16()));

        public Stack Slot()
        {
            string item = Str();
            int count = I32(), wear = I32();
            // Count and wear are read even for an empty item, so the next field starts in the
            // right place.
            return item == "" ? Stack.None : new Stack(item, count) { Wear = wear };
        }

        public Stack[] Stacks()
        {
            var s = new Stack[U16()];
            for (int i = 0; i < s.Length; i++) s[i] = Slot();
            return s;
        }
    }
}
