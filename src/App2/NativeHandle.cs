/*
 * Wraps a raw Win32 handle that converts implicitly to and from nint; Dispose closes it with
 * CloseHandle unless it is zero.
 */
using System;
using Microsoft.Win32.SafeHandles;
using static PInvoke.Kernel32;

namespace App2
{
	readonly struct NativeHandle :
		IDisposable
	{
		public readonly nint Handle;

		public NativeHandle(nint handle)
		{
			this.Handle = handle;
		}

		public void Dispose()
		{
			if (Handle != 0)
			{
				CloseHandle(Handle);
			}
		}

		public static implicit operator NativeHandle(nint handle)
		{
			return new NativeHandle(handle);
		}

		public static implicit operator nint(NativeHandle handle)
		{
			return handle.Handle;
		}
	}
}
