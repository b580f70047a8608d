/*
 * Plays WAV clips through OpenAL, sharing one device context and a pool of four sources across all
 * Sound instances. Reset must succeed first, because it opens the default device, makes a context
 * current and fills the source queue. FromFile then uploads a file into an OpenAL buffer. Play
 * takes the source at the front of the queue, stops it, binds this sound's buffer, copies the
 * instance's MaxGain, Gain and Pitch onto it, starts it and puts it back at the tail, so the
 * sources rotate round-robin. Stop and Dispose detach the buffer from the sources before it is
 * released.
 */
using OpenTK.Audio.OpenAL;
using System;
using System.Collections.Generic;
using System.IO;
using WavLib;

namespace DortaRa.TickeysMac
{
	public class Sound : IDisposable
	{
		private bool _isDisposed;
		public bool IsDisposed
		{
			get
			{
				return _isDisposed;
			}
			private set
			{
				_isDisposed = value;
			}
		}
		/// <summary>
		/// Listener gain, which scales every source in the current context. The getter logs an
		/// OpenAL error but still returns the value it read.
		/// </summary>
		public static float DeviceGain
		{
			get
			{
				float f;
				AL.GetListener(ALListenerf.Gain, out f);
				ALError e = AL.GetError();
				if (e != ALError.NoError)
				{
					Console.Error.WriteLine(Strings.StringTable.GetString51() + e.ToString());
				}
				return f;
			}
			set
			{
				AL.Listener(ALListenerf.Gain, value);
			}
		}

		/// <summary>
		/// Null until Reset succeeds; IsValid reports exactly this.
		/// </summary>
		private static ALContext? currentContext = null;
		/// <summary>
		/// OpenAL source ids, rotated by Play. The queue is empty before the first successful
		/// Reset.
		/// </summary>
		private static Queue<int> currentSources = new Queue<int>();

		public static bool IsValid
		{
			get => currentContext != null;
		}

		public static bool Reset()
		{
			if (currentContext != null)
			{
				var device = ALC.GetContextsDevice(currentContext.Value);
				ALC.DestroyContext(currentContext.Value);
				ALC.CloseDevice(device);

				while (currentSources.Count != 0)
					AL.DeleteSource(currentSources.Dequeue());

				currentContext = null;
			}

			// A null device name asks OpenAL for the default output device.
			var dev =  ALC.OpenDevice(null);
			if (dev == ALDevice.Null)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString52());
				return false;
			}

			currentContext = ALC.CreateContext(dev, (int[])null);
			if (currentContext == null)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString53());
				ALC.CloseDevice(dev);
				return false;
			}

			// On failure the new context and device are released, so a failed Reset leaves IsValid
			// false.
			if (!ALC.MakeContextCurrent(currentContext.Value))
			{
				Console.Error.WriteLine(Strings.StringTable.GetString53());
                ALC.DestroyContext(currentContext.Value);
				currentContext = null;
                ALC.CloseDevice(dev);
                return false;
			}

			// Four sources means at most four clips overlap. A fifth Play reuses the oldest source
			// and cuts off whatever it was playing.
			for (int i = 0; i < 4; i++)
				currentSources.Enqueue(AL.GenSource());

            return true;
        }

        private int _data;
		public int Data => _data;


		/// <summary>
		/// Needs a current context from Reset, since the buffer is created in it. The using
		/// declaration closes the file when the method returns. A parse failure throws.
		/// </summary>
		public static Sound FromFile(string path)
		{
            using FileStream fs = File.OpenRead(path);

            var wav = new WavData();
            if (wav.Parse(fs, null) == false)
            {
                throw new Exception(Strings.StringTable.GetString54());
            }

            var buf = AL.GenBuffer();
            // Only 1 or 2 channels are accepted. Every bit depth other than 8 is sent as 16-bit
            // data.
            AL.BufferData(buf, GetSoundFormat(wav.FormatChunk.NumChannels, wav.FormatChunk.BitsPerSample), wav.SoundDataChunk.Samples, (int)wav.FormatChunk.SampleRate);

            return new Sound(buf);
        }

		private Sound(int data)
		{
			_data = data;
		}

        #region clip

        /// <summary>
        /// Per-instance settings, copied onto the source only inside Play. Changing them does not
        /// affect a clip that is already playing.
        /// </summary>
        private float _gain = 1f;
        public float Gain
		{
			get
			{
				return _gain;
			}
			set
			{
				_gain = value;
			}
		}

		private float _maxGain = 1f;
		public float MaxGain
		{
			get
			{
				return _maxGain;
			}
			set
			{
				_maxGain = value;
			}
		}

		private float _pitch = 1f;
		public float Pitch
		{
			get
			{
				return _pitch;
			}
			set
			{
				_pitch = value;
			}
		}

		/// <summary>
		/// Id of the source this instance last played on; 0 means none, which is what Stop checks.
		/// </summary>
		private int _iCurSource = 0;
		public void Play()
		{
			// Throws InvalidOperationException if the queue is empty, for example when Reset never
			// succeeded.
			_iCurSource = currentSources.Dequeue();
			AL.SourceStop(_iCurSource);
			var err = AL.GetError();

			if (err != ALError.NoError)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				// Every exit path re-enqueues the source so the pool keeps all four ids.
				currentSources.Enqueue(_iCurSource);
				return;
			}

			AL.GetSource(_iCurSource, ALGetSourcei.Buffer, out var iSourceCur);

			// The buffer is rebound only when the source holds a different one.
			if (iSourceCur != Data)
				AL.Source(_iCurSource, ALSourcei.Buffer, Data);

			err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				currentSources.Enqueue(_iCurSource);
				return;
			}
            


            AL.GetSource(_iCurSource, ALSourcef.MaxGain, out var fSourceMaxGain);
            // Source values are written only when they differ by more than float.Epsilon.
            if(System.Math.Abs(fSourceMaxGain - this.MaxGain) > float.Epsilon)
                AL.Source(_iCurSource, ALSourcef.MaxGain, this.MaxGain);
            
            err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				currentSources.Enqueue(_iCurSource);
				return;
			}

            AL.GetSource(_iCurSource, ALSourcef.Gain, out var fSourceGain);
            if(System.Math.Abs(fSourceGain - this.Gain) > float.Epsilon)
                AL.Source(_iCurSource, ALSourcef.Gain, Gain);
            

            err = AL.GetError();
            if (err != ALError.NoError)
            {
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				currentSources.Enqueue(_iCurSource);
				return;
			}

            AL.GetSource(_iCurSource, ALSourcef.Pitch, out var fSourcePitch);
            if(System.Math.Abs(fSourcePitch - Pitch) > float.Epsilon)
                AL.Source(_iCurSource, ALSourcef.Pitch, Pitch);
            

            err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				currentSources.Enqueue(_iCurSource);
				return;
			}

            // Putting the source back at the tail makes the next Play choose the least recently
            // used one.
            AL.SourcePlay(_iCurSource);
            if ((err = AL.GetError()) == ALError.NoError)
            {
                currentSources.Enqueue(_iCurSource);
            }
            else
			{
				Console.Error.WriteLine(Strings.StringTable.GetString55() + err.ToString());
				currentSources.Enqueue(_iCurSource);
				return;
			}
        }

        /// <summary>
        /// The remembered source may since have been taken by another Sound's Play. In that case
        /// this stops that playback and detaches its buffer.
        /// </summary>
        public void Stop()
        {
            if (_iCurSource == 0)
            {
                return;
            }
            AL.SourceStop(_iCurSource);
            var err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.WriteLine(Strings.StringTable.GetString56() + err.ToString());
			}
            AL.Source(_iCurSource, ALSourcei.Buffer, 0);
            err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.WriteLine(Strings.StringTable.GetString57() + err.ToString());
			}
            _iCurSource = 0;
        }

        public void RePlay()
        {
            Stop();
            Play();
        }

		/// <summary>
		/// A second call returns early. The buffer is detached from every pooled source before
		/// deletion, because OpenAL refuses to delete a buffer that is still attached.
		/// </summary>
		public void Dispose()
		{
			if(IsDisposed)
				return;

			IsDisposed = true;
			Stop();
			foreach (var i in currentSources)
			{
				AL.GetSource(i, ALGetSourcei.Buffer, out var iSourceCur);
                if(iSourceCur == Data)
					AL.Source(i, ALSourcei.Buffer, 0);
			}
            AL.DeleteBuffer(Data);

            var err = AL.GetError();
            if (err != ALError.NoError)
			{
				Console.WriteLine(Strings.StringTable.GetString58() + err.ToString());
			}
            _iCurSource = 0;
            // Clearing the id leaves Data as 0, so later lookups no longer match the deleted
            // buffer.
            this._data = 0;
        }
        #endregion
        /// <summary>
        /// Maps the channel and bit counts to a format; for example, 2 channels at 24 bits gives
        /// Stereo16.
        /// </summary>
        private static ALFormat GetSoundFormat(int channels, int bits)
        {
            switch (channels)
            {
                case 1: return bits == 8 ? ALFormat.Mono8 : ALFormat.Mono16;
                case 2: return bits == 8 ? ALFormat.Stereo8 : ALFormat.Stereo16;
                default: throw new NotSupportedException(Strings.StringTable.GetString59());
            }
        }

    }
}
