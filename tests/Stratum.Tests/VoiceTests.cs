using System;
using Stratum.Core;
using Xunit;

namespace Stratum.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void SpeechKeepsItsShapeAndLevelThroughEncodeAndDecode()
        {
            // a sung vowel: harmonics of a wobbling 140Hz pitch, the 3rd and 4th doubled like a formant
            var x = new float[640 * 6];
            double ph = 0;
            for (int i = 0; i < x.Length; i++)
            {
                // The phase step is for 16 kHz samples. The pitch wobbles between 125 and 155 Hz.
                ph += 2 * Math.PI * (140 + 15 * Math.Sin(i / 2000.0)) / 16000;
                for (int h = 1; h <= 12; h++) x[i] += (float)(0.04 * Math.Sin(h * ph) * (h is 3 or 4 ? 2 : 1) / h);
            }
            var enc = new Voice.Encoder();
            byte[] frame = null;
            for (int f = 0; f < 6; f++) frame = enc.Encode(x, f * 640);   // the encoder has followed five frames before this one

            var y = new float[640];
            Assert.True(Voice.Decode(frame, y, 0));
            // the codec lags by its look-ahead: line the frame up with the input where they match best
            double best = 0; int lag = 0;
            // Lags of 0–319 samples, up to 20 ms at 16 kHz.
            for (int d = 0; d < 320; d++)
            {
                double xy = 0, xx = 0, yy = 0;
                // The decoded frame is matched against the sixth input frame, starting at 5 × 640,
                // shifted back by d.
                for (int i = 0; i < 640; i++) { double a = x[5 * 640 - d + i]; xy += a * y[i]; xx += a * a; yy += y[i] * y[i]; }
                if (xy / Math.Sqrt(xx * yy) > best) (best, lag) = (xy / Math.Sqrt(xx * yy), d);
            }
            Assert.True(best > 0.8, $"correlation {best}");
            Assert.InRange(Voice.Rms(y, 0, 640) / Voice.Rms(x, 5 * 640 - lag, 640), 0.8f, 1.25f);
            // Two bytes are not a frame. Decode reports failure rather than filling y.
            Assert.False(Voice.Decode(new byte[] { 1, 2 }, y, 0));
        }
    }
}
