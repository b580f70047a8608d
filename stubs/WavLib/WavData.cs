// Stand-in for the WavLib package (not served here): parses a WAV file's format and samples,
// handing the reading on to NAudio.Core's WaveFileReader.
using System;
using System.IO;
using NAudio.Wave;

namespace WavLib
{
    public class FormatChunk
    {
        public ushort NumChannels;
        public ushort BitsPerSample;
        public uint SampleRate;
    }

    public class SoundDataChunk
    {
        public byte[] Samples;
    }

    public class WavData
    {
        public FormatChunk FormatChunk { get; private set; }

        public SoundDataChunk SoundDataChunk { get; private set; }

        /// <summary>
        /// Reads a PCM WAV stream; false, with the reason told to log if given, when it is not one.
        /// </summary>
        public bool Parse(Stream stream, Action<string> log)
        {
            try
            {
                using var reader = new WaveFileReader(stream);
                var format = reader.WaveFormat;
                if (format.Encoding != WaveFormatEncoding.Pcm)
                {
                    log?.Invoke("not PCM: " + format.Encoding);
                    return false;
                }
                var samples = new byte[reader.Length];
                reader.ReadExactly(samples);
                FormatChunk = new FormatChunk { NumChannels = (ushort)format.Channels, BitsPerSample = (ushort)format.BitsPerSample, SampleRate = (uint)format.SampleRate };
                SoundDataChunk = new SoundDataChunk { Samples = samples };
                return true;
            }
            catch (FormatException e)
            {
                log?.Invoke(e.Message);
                return false;
            }
        }
    }
}
