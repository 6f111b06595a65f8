/*
 * Captures what the system plays (WASAPI loopback) and turns each block into a few frequency
 * bands, a bass value and a level, all 0..1, raised through Frame on the capture thread.
 */
using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace SSWallpaper
{
    sealed class Audio
    {
        const int M = 9, N = 1 << M, Bands = 16;
        public event Action<float[], float, float> Frame;
        WasapiLoopbackCapture capture;

        public bool Running => capture != null;

        public void Start()
        {
            if (capture != null) return;
            var c = new WasapiLoopbackCapture();
            try
            {
                c.DataAvailable += (s, e) => OnData(c.WaveFormat, e.Buffer, e.BytesRecorded);
                c.StartRecording();
                capture = c;
            }
            catch (Exception e) { Log.Error("audio", e); c.Dispose(); }
        }

        public void Stop()
        {
            if (capture == null) return;
            try { capture.StopRecording(); capture.Dispose(); }
            catch (Exception e) { Log.Error("audio stop", e); }
            capture = null;
        }

        void OnData(WaveFormat f, byte[] buffer, int bytes)
        {
            // Loopback delivers 32-bit float frames; each is mixed down to mono.
            int ch = f.Channels, frames = bytes / 4 / ch;
            var data = new Complex[N];
            double sum = 0;
            for (int i = 0; i < frames; i++)
            {
                float v = 0;
                for (int c = 0; c < ch; c++) v += BitConverter.ToSingle(buffer, (i * ch + c) * 4);
                v /= ch;
                sum += v * v;
                if (i < N) data[i].X = (float)(v * FastFourierTransform.HannWindow(i, N));
            }
            FastFourierTransform.FFT(true, M, data);

            // Bands grow logarithmically over the first half of the spectrum.
            var bands = new float[Bands];
            for (int b = 0, lo = 1; b < Bands; b++)
            {
                int hi = Math.Max(lo + 1, (int)Math.Pow(N / 2, (b + 1.0) / Bands));
                float peak = 0;
                for (int k = lo; k < hi; k++)
                    peak = Math.Max(peak, (float)Math.Sqrt(data[k].X * data[k].X + data[k].Y * data[k].Y));
                bands[b] = Math.Min(1, peak * 4);
                lo = hi;
            }
            float bass = Math.Max(Math.Max(bands[0], bands[1]), Math.Max(bands[2], bands[3]));
            float level = frames == 0 ? 0 : (float)Math.Min(1, Math.Sqrt(sum / frames) * 2);
            Frame?.Invoke(bands, bass, level);
        }
    }
}
