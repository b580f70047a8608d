// Stand-in for the OpenTK.Audio.OpenAL package (not served here): the AL and ALC members the
// program calls, over the system's OpenAL library (Debian's libopenal1, OpenAL Soft).
using System;
using System.Runtime.InteropServices;

namespace OpenTK.Audio.OpenAL
{
    /// <summary>
    /// Each enum below holds only the members the program uses, with the standard OpenAL values;
    /// OpenTK's enums name many more.
    /// </summary>
    public readonly struct ALDevice : IEquatable<ALDevice>
    {
        public static readonly ALDevice Null = new ALDevice(0);

        public readonly nint Handle;

        public ALDevice(nint handle) => Handle = handle;

        public bool Equals(ALDevice other) => Handle == other.Handle;

        public override bool Equals(object obj) => obj is ALDevice d && Equals(d);

        public override int GetHashCode() => Handle.GetHashCode();

        public static bool operator ==(ALDevice a, ALDevice b) => a.Handle == b.Handle;

        public static bool operator !=(ALDevice a, ALDevice b) => a.Handle != b.Handle;
    }

    public readonly struct ALContext
    {
        public readonly nint Handle;

        public ALContext(nint handle) => Handle = handle;
    }

    public enum ALError
    {
        NoError = 0,
        InvalidName = 0xA001,
        InvalidEnum = 0xA002,
        InvalidValue = 0xA003,
        InvalidOperation = 0xA004,
        OutOfMemory = 0xA005,
    }

    public enum ALFormat
    {
        Mono8 = 0x1100,
        Mono16 = 0x1101,
        Stereo8 = 0x1102,
        Stereo16 = 0x1103,
    }

    public enum ALListenerf
    {
        Gain = 0x100A,
    }

    public enum ALSourcef
    {
        Pitch = 0x1003,
        Gain = 0x100A,
        MaxGain = 0x100E,
    }

    public enum ALSourcei
    {
        Buffer = 0x1009,
    }

    public enum ALGetSourcei
    {
        Buffer = 0x1009,
    }

    public static class ALC
    {
        /// <summary>
        /// Loads only this Linux library name, as AL below does too. OpenTK picks the OpenAL
        /// library per platform, such as openal32.dll on Windows, so this stub finds no library
        /// where that file is absent.
        /// </summary>
        const string Lib = "libopenal.so.1";

        [DllImport(Lib, EntryPoint = "alcOpenDevice")]
        static extern nint OpenDeviceCore(string devicename);

        public static ALDevice OpenDevice(string devicename) => new ALDevice(OpenDeviceCore(devicename));

        [DllImport(Lib, EntryPoint = "alcCloseDevice")]
        static extern bool CloseDeviceCore(nint device);

        public static bool CloseDevice(ALDevice device) => CloseDeviceCore(device.Handle);

        [DllImport(Lib, EntryPoint = "alcCreateContext")]
        static extern unsafe nint CreateContextCore(nint device, int* attributes);

        /// <summary>
        /// attributes, if given, are name/value pairs ending with 0.
        /// </summary>
        public static unsafe ALContext CreateContext(ALDevice device, int[] attributes)
        {
            fixed (int* a = attributes)
                return new ALContext(CreateContextCore(device.Handle, a));
        }

        [DllImport(Lib, EntryPoint = "alcMakeContextCurrent")]
        static extern bool MakeContextCurrentCore(nint context);

        public static bool MakeContextCurrent(ALContext context) => MakeContextCurrentCore(context.Handle);

        [DllImport(Lib, EntryPoint = "alcDestroyContext")]
        static extern void DestroyContextCore(nint context);

        public static void DestroyContext(ALContext context) => DestroyContextCore(context.Handle);

        [DllImport(Lib, EntryPoint = "alcGetContextsDevice")]
        static extern nint GetContextsDeviceCore(nint context);

        public static ALDevice GetContextsDevice(ALContext context) => new ALDevice(GetContextsDeviceCore(context.Handle));
    }

    public static class AL
    {
        const string Lib = "libopenal.so.1";

        [DllImport(Lib, EntryPoint = "alGetError")]
        public static extern ALError GetError();

        [DllImport(Lib, EntryPoint = "alListenerf")]
        public static extern void Listener(ALListenerf param, float value);

        [DllImport(Lib, EntryPoint = "alGetListenerf")]
        public static extern void GetListener(ALListenerf param, out float value);

        [DllImport(Lib, EntryPoint = "alGenSources")]
        static extern void GenSources(int n, out int sources);

        public static int GenSource()
        {
            GenSources(1, out var source);
            return source;
        }

        [DllImport(Lib, EntryPoint = "alDeleteSources")]
        static extern void DeleteSources(int n, in int sources);

        public static void DeleteSource(int source) => DeleteSources(1, in source);

        [DllImport(Lib, EntryPoint = "alGenBuffers")]
        static extern void GenBuffers(int n, out int buffers);

        public static int GenBuffer()
        {
            GenBuffers(1, out var buffer);
            return buffer;
        }

        [DllImport(Lib, EntryPoint = "alDeleteBuffers")]
        static extern void DeleteBuffers(int n, in int buffers);

        public static void DeleteBuffer(int buffer) => DeleteBuffers(1, in buffer);

        [DllImport(Lib, EntryPoint = "alBufferData")]
        static extern void BufferData(int buffer, ALFormat format, byte[] data, int size, int freq);

        public static void BufferData(int buffer, ALFormat format, byte[] data, int freq) => BufferData(buffer, format, data, data.Length, freq);

        [DllImport(Lib, EntryPoint = "alSourcei")]
        public static extern void Source(int source, ALSourcei param, int value);

        [DllImport(Lib, EntryPoint = "alSourcef")]
        public static extern void Source(int source, ALSourcef param, float value);

        [DllImport(Lib, EntryPoint = "alGetSourcei")]
        public static extern void GetSource(int source, ALGetSourcei param, out int value);

        [DllImport(Lib, EntryPoint = "alGetSourcef")]
        public static extern void GetSource(int source, ALSourcef param, out float value);

        [DllImport(Lib, EntryPoint = "alSourcePlay")]
        public static extern void SourcePlay(int source);

        [DllImport(Lib, EntryPoint = "alSourceStop")]
        public static extern void SourceStop(int source);
    }
}
