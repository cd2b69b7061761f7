using System;
using Concentus;
using Concentus.Enums;

namespace Stratum.Core
{
    /// <summary>Speech over the wire: 16kHz mono in frames of 640 samples (40ms), each an Opus packet.</summary>
    public static class Voice
    {
        const int Rate = 16000, Frame = 640;

        public static float Rms(float[] x, int offset, int count)
        {
            double sum = 0;
            for (int i = offset; i < offset + count; i++) sum += x[i] * x[i];
            return (float)Math.Sqrt(sum / count);
        }

        /// <summary>Decodes one frame into 640 samples at offset; false if it isn't one. A fresh decoder
        /// each time: every frame stands alone, so nobody's voice needs state kept for them.</summary>
        public static bool Decode(byte[] frame, float[] into, int offset)
        {
            try { return OpusCodecFactory.CreateDecoder(Rate, 1).Decode(frame, into.AsSpan(offset, Frame), Frame, false) == Frame; }
            catch (Exception) { return false; }       // not an Opus packet, or cut short
        }

        /// <summary>Follows the microphone from frame to frame (its look-ahead, levels and rate), while
        /// writing frames that a fresh decoder can read.</summary>
        public sealed class Encoder
        {
            readonly IOpusEncoder _enc = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            readonly byte[] _out = new byte[1275];

            public Encoder()
            {
                _enc.ForceMode = OpusMode.MODE_CELT_ONLY;   // SILK predicts from the frame before, which a fresh decoder hasn't heard
                _enc.PacketLossPercent = 100;               // so CELT codes each frame's band levels on their own, not as steps from the last
            }

            public byte[] Encode(float[] pcm, int offset) => _out[.._enc.Encode(pcm.AsSpan(offset, Frame), Frame, _out, _out.Length)];
        }
    }
}
