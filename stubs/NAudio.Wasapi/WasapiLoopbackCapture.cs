/*
 * Stand-in for NAudio.Wasapi's loopback capture (this machine has no sound device), with only the
 * members src/Audio.cs uses. It reads the WAV file named by SSW_LOOPBACK_WAV and raises
 * DataAvailable with its samples as 32-bit float, as WASAPI delivers them, in real time and
 * looping until stopped. Everything else is NAudio's real code.
 */
using System;
using System.Threading;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IDisposable
    {
        volatile bool running;
        public WaveFormat WaveFormat { get; private set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;

        public void StartRecording()
        {
            var reader = new WaveFileReader(Environment.GetEnvironmentVariable("SSW_LOOPBACK_WAV") ?? "");
            var floats = new SampleToWaveProvider(reader.ToSampleProvider());
            WaveFormat = floats.WaveFormat;
            running = true;
            new Thread(() => Pump(reader, floats)) { IsBackground = true }.Start();
        }

        void Pump(WaveFileReader reader, IWaveProvider floats)
        {
            var buffer = new byte[WaveFormat.AverageBytesPerSecond / 50 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
            using (reader)
                while (running)
                {
                    int got = floats.Read(buffer, 0, buffer.Length);
                    if (got == 0) { reader.Position = 0; continue; }
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, got));
                    Thread.Sleep(20);
                }
        }

        public void StopRecording() => running = false;

        public void Dispose() => running = false;
    }
}
