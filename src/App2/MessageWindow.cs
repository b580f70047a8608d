/*
 * Wraps a message-only window whose procedure forwards every message to a multicast list of
 * managed handlers, falling back to DefWindowProc when none is registered. The constructor
 * registers a window class under a unique GUID name and creates the window on the calling thread.
 * Disposal destroys the window directly on its owning thread; from any other thread it detaches
 * the managed procedure and posts WM_CLOSE instead.
 */
using PInvoke;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Strings;
using static PInvoke.User32;
using static PInvoke.User32.WindowMessage;

namespace App2;

class MessageWindow : IDisposable
{
	public delegate nint WindowProcHandler(MessageWindow window, WindowMessage msg, nint wParam, nint lParam);
	/// <summary>
	/// Kept in a field so the delegate handed to RegisterClass is not collected while the window
	/// can still call it.
	/// </summary>
	private WndProc wndProc;

	private WindowProcHandler messageHandler;

	private static nint defWindowProcAddress;

	private nint handle;
	public nint WindowHandle { get => handle; private set => handle = value; }

	public void AddMessageHandler(WindowProcHandler handler)
	{
		// Compare-and-swap loop: if another thread changes the list between the read and the
		// write, the combine is retried against the new value, so no concurrent add or remove is
		// lost.
		WindowProcHandler current, updated;
		do
		{
			current = messageHandler;
			updated = (WindowProcHandler)Delegate.Combine(current, handler);
		}
		while (Interlocked.CompareExchange(ref messageHandler, updated, current) != current);
	}

	public void RemoveMessageHandler(WindowProcHandler handler)
	{
		WindowProcHandler current, updated;
		do
		{
			current = messageHandler;
			updated = (WindowProcHandler)Delegate.Remove(current, handler);
		}
		while (Interlocked.CompareExchange(ref messageHandler, updated, current) != current);
	}

	public unsafe MessageWindow(WindowProcHandler wndProcThunk)
	{
		wndProc = ProcessWindowMessage;
		if (wndProcThunk != null) AddMessageHandler(wndProcThunk);

		// A fresh GUID for each instance means every window registers its own class and never
		// collides with an existing one.
		string classNameText = Guid.NewGuid().ToString();
		nint className = Marshal.StringToHGlobalAuto(classNameText);

		var c = new WNDCLASS
		{
			lpfnWndProc = wndProc,
			hInstance = Kernel32.GetModuleHandle((string)null),
			lpszClassName = (char*)className,
		};

		var atom = User32.RegisterClass(ref c);

		Marshal.FreeHGlobal(className);

		if (atom == 0)
		{
			throw new Exception(StringTable.GetString25() + Marshal.GetLastWin32Error());
		}
		// A parent of -3 is HWND_MESSAGE, which makes this a message-only window that is never
		// shown.
		WindowHandle = User32.CreateWindowEx(
			dwExStyle: 0,
			lpClassName: classNameText,
			lpWindowName: null,
			dwStyle: 0,
			x: 0,
			y: 0,
			nWidth: 0,
			nHeight: 0,
			hWndParent: -3,
			hMenu: 0,
			hInstance: c.hInstance,
			lpParam: 0);

		if (WindowHandle == 0)
		{
			throw new Exception(StringTable.GetString26() + Marshal.GetLastWin32Error());
		}
	}

	public nint SendWindowMessage(WindowMessage msg, nint wParam, nint lParam)
	{
		return User32.SendMessage(WindowHandle, msg, wParam, lParam);
	}

	public bool PostWindowMessage(WindowMessage msg, nint wParam, nint lParam)
	{
		if (WindowHandle == 0)
		{
			return false;
		}
		return User32.PostMessage(WindowHandle, msg, wParam, lParam);
	}

	protected virtual unsafe nint ProcessWindowMessage(nint hWnd, WindowMessage msg, void* wParam, void* lParam)
	{
		// Messages sent during CreateWindowEx arrive before WindowHandle is assigned, so they go
		// straight to DefWindowProc.
		if (WindowHandle != 0)
		{
			WindowProcHandler thunk = messageHandler;
			if (thunk is not null)
			{
				// When several handlers are registered, all of them run in order and the last
				// one's return value becomes the result.
				return thunk(this, msg, (nint)wParam, (nint)lParam);
			}
		}
		return User32.DefWindowProc(hWnd, msg, (nint)wParam, (nint)lParam);
	}

	public nint DefaultWindowProc(WindowMessage msg, nint wParam, nint lParam)
	{
		return User32.DefWindowProc(WindowHandle, msg, wParam, lParam);
	}

	private void DestroyWindowHandle()
	{
		if (WindowHandle != 0)
		{
			User32.DestroyWindow(WindowHandle);
		}
		WindowHandle = 0;
	}

	protected virtual void ReleaseResources(bool disposing)
	{
		// GetWindowThreadProcessId returns the owning thread's ID; DestroyWindow works only on
		// that thread, so every other caller takes the path below.
		if (User32.GetWindowThreadProcessId(WindowHandle, out int processId) == Kernel32.GetCurrentThreadId())
		{
			DestroyWindowHandle();
			return;
		}
		// Pointing the window at DefWindowProc stops callbacks into this object; DefWindowProc
		// then handles the posted WM_CLOSE by destroying the window.
		User32.SetWindowLongPtr(WindowHandle, WindowLongIndexFlags.GWL_WNDPROC, GetDefWindowProcAddress());
		PostWindowMessage(WM_CLOSE, 0, 0);
	}

	public void Dispose()
	{
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	~MessageWindow() => ReleaseResources(false);

	internal static nint GetDefWindowProcAddress()
	{
		// The address is looked up once, by module and export name from the string table, and
		// cached for all instances; the library handle is not owned, so the module is never
		// released.
		if (defWindowProcAddress == 0)
		{
			defWindowProcAddress = Kernel32.GetProcAddress(
				new Kernel32.SafeLibraryHandle(Kernel32.GetModuleHandle(StringTable.GetString33()), false),
				StringTable.GetString34());
			if (defWindowProcAddress == 0)
			{
				throw new Win32Exception();
			}
		}
		return defWindowProcAddress;
	}
}
