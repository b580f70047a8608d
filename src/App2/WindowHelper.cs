/*
 * Collects Win32 facts about processes and windows: executable paths, AppUserModelIds, window
 * class names and titles, ancestors, the running process list and token elevation. It also starts
 * child processes with redirected streams. Most lookups come in pairs: a Rent method fills a
 * pooled buffer through a native call and returns it, or null on failure, and a Get method copies
 * the chars into a string before the buffer goes back to the pool. Window kinds are decided by
 * comparing a rented class name against three static class-name arrays. Two static callbacks serve
 * native enumeration: one writes the first host-class child through a pointer, and the other gets
 * its three lists through a GCHandle and gathers windows whose process matches a name.
 */
using PInvoke;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using static PInvoke.User32;
using SHDocVw;
using DortaRa.StdEx;
using DortaRa.WGApp;
using Strings;

namespace App2
{
    // 用于系统win32信息采集
    internal static partial class WindowHelper
    {
         // 获取进程exe路径
        public static string GetProcessFilePath(int pid)
        {
            // A negative pid returns null without opening a handle.
            if (pid < 0) return null;
            // The handle is disposed when the using block ends, after GetModuleFilePath has
            // already copied the path into a string.
            using (var proc = (NativeHandle)Kernel32Ex.OpenProcess(0x1000, false, pid))
                return GetModuleFilePath(proc);
        }

        // 获取进程的exe路径
        // https://blogs.msdn.microsoft.com/oldnewthing/20150724-00/?p=45131
        public static string GetModuleFilePath(IntPtr proc)
        {
            // The chars are copied into a new string while the buffer is still rented, because the
            // using block returns the buffer to the pool right after.
            using (var pathP = RentModuleFilePath(proc))
                return pathP == null ? null : new string(pathP.Array, 0, pathP.Length);
        }

        /// <summary>
        /// The caller owns the returned buffer and must dispose it to return it to the pool.
        /// Passing IntPtr.Zero as the module asks for the process's main executable.
        /// </summary>
        public static PooledArray<char>? RentModuleFilePath(IntPtr proc)
        {
            var pooled = ArrayPool<char>.Shared.UsingRent(512);
            var real = Psapi.GetModuleFileNameEx(proc, IntPtr.Zero, pooled.Array, pooled.Length);
            // Zero means the call failed. The buffer goes back to the pool before null is
            // returned, so nothing leaks.
            if (real <= 0)
            {
                pooled.Dispose();
                return null;
            }
            // Length is trimmed to the chars written, so consumers see only the path and not the
            // rest of the rented array.
            pooled.Length = real;

            return pooled;
        }

        /// <summary>
        /// Like GetProcessFilePath, but the pooled buffer is handed to the caller, who must dispose
        /// it.
        /// </summary>
        public static PooledArray<char>? RentProcessFilePath(int pid)
        {
            if (pid < 0) return null;
            using (var proc = (NativeHandle)Kernel32Ex.OpenProcess(0x1000, false, pid))
                return RentModuleFilePath(proc);
        }

        /// <summary>
        /// Returns the executable path, taken from exeFileNameCache, and a name looked up once per
        /// path in productNameCache. It returns null when the path cannot be read.
        /// </summary>
        public static (string exe, string exeContents)? ResolveProcessIdentity(int pid, List<string> exeFileNameCache, Dictionary<string, string> productNameCache)
        {
            using (var pooled = ArrayPool<char>.Shared.UsingRent(512))
            {
                // Uses the whole rented array, which the pool may make larger than the 512 chars
                // asked for.
                pooled.Length = pooled.Array.Length;
                // A raw handle is used here, so the finally block closes it only when OpenProcess
                // returned one.
                var proc = Kernel32Ex.OpenProcess(0x1000, false, pid);

                try
                {
                    var real = Psapi.GetModuleFileNameEx(proc, IntPtr.Zero, pooled.Array, pooled.Length);
                    if (real <= 0)
                        return null;

                    // Cached hands back an existing equal string when there is one. Each pid of
                    // the same executable then reuses one string instance, which is also the
                    // dictionary key.
                    var fn = Cached(pooled.Array.AsSpan(0, real), exeFileNameCache);

                    string prodName;
                    // On a miss the AppUserModelId is fetched. Any exception falls back to a fixed
                    // StringTable value, and the result is stored even when it is null, so later
                    // pids of the same path skip the lookup.
                    if (!productNameCache.TryGetValue(fn, out prodName))
                    {
                        try
                        {
                            prodName = GetAppUserModelId(proc);
                        }
                        catch (Exception)
                        {
                            prodName = StringTable.GetString10();
                        }
                        productNameCache.Add(fn, prodName);
                    }

                    // A null name falls back to the path. For example, a process with no
                    // AppUserModelId at C:\x\a.exe gives ("C:\x\a.exe", "C:\x\a.exe").
                    return (fn, prodName ?? fn);
                }
                finally
                {
                    if (proc != IntPtr.Zero)
                        Kernel32Ex.CloseHandle(proc);
                }
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison. Spans of different length fail at once, and two
        /// empty spans are equal.
        /// </summary>
        public static bool SpanEquals(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = a.Length - 1; i >= 0; i--)
                if (a[i] != b[i])
                    return false;

            return true;
        }

        //----------------------------hwnd

        public static IntPtr FindActivatableWindow(IntPtr hwnd)
        {
            // Walks from hwnd up through GetParent. The first window that is neither a child,
            // disabled nor no-activate is brought to the foreground and returned.
            IntPtr p;
            for (p = hwnd; p != IntPtr.Zero; p = User32.GetParent(p))
            {
                var styles = (WindowStyles)GetWindowLong(p, WindowLongIndexFlags.GWL_STYLE);
                var exStyles = (WindowStylesEx)GetWindowLong(p, WindowLongIndexFlags.GWL_EXSTYLE);

                if ((styles & (WindowStyles.WS_CHILD | WindowStyles.WS_DISABLED)) == 0 && (exStyles & WindowStylesEx.WS_EX_NOACTIVATE) == 0)
                {
                    SetForegroundWindow(p);
                    return p;
                }
            }
            // When no window qualifies, the loop has ended with p at zero, so IntPtr.Zero is
            // returned.
            return p;
        }

        /// <summary>
        /// Climbs GA_PARENT only while the current window has WS_CHILD set. It stops at the first
        /// non-child or when there is no parent, then prefers a host-class child of that window if
        /// FindChildWindow finds one.
        /// </summary>
        public static IntPtr FindRootOwnerWindow(IntPtr hwnd)
        {

            while (true)
            {
                if (((WindowStyles)GetWindowLong(hwnd, WindowLongIndexFlags.GWL_STYLE) & WindowStyles.WS_CHILD) == 0)
                    break;

                var p = GetAncestor(hwnd, GetAncestorFlags.GA_PARENT);
                if (p == IntPtr.Zero)
                    break;
                hwnd = p;
            }

            return FindChildWindow(hwnd) ?? hwnd;
        }



        public static bool HasWindowClass(IntPtr hwnd, ReadOnlySpan<char> str)
        {
            // Two spare chars let a longer class name show up as a longer read. For example, with
            // str "Foo" the buffer holds 5 chars: "FooBar" copies 4 chars, 4 is not 3, so the
            // result is false.
            Span<char> span = stackalloc char[str.Length + 2]; // supposedly enough
            var read = PInvoke.User32.RealGetWindowClass(hwnd, span);
            // The length check together with the prefix check makes this an exact, case-sensitive
            // match.
            return read == str.Length && span.StartsWith(str);
        }


        public static string GetWindowClassName(IntPtr hwnd)
        {
            using (var pooled = RentWindowClassName(hwnd))
                return pooled == null ? null : new string(pooled.Array, 0, pooled.Length);
        }

        public static PooledArray<char> RentWindowClassName(IntPtr hwnd)
        {
            // The growth step is added to the requested size, not to the array the pool actually
            // returned.
            int size = 128 * 2;
            while (true)
            {
                var pooled = ArrayPool<char>.Shared.UsingRent(size);
                pooled.Length = pooled.Array.Length;
                var read = (int)PInvoke.User32.RealGetWindowClass(hwnd, pooled.Array);
                // Zero means the class could not be read, for example for an invalid handle, so
                // null is returned.
                if (read <= 0)
                {
                    pooled.Dispose();
                    return null;
                }
                // A read that fills the buffer but for its terminator may be truncated. The buffer
                // is then returned to the pool and a larger one rented: 256 chars first, then
                // 384, then 512, and so on.
                if (read < pooled.Array.Length - 1)
                {
                    pooled.Length = read;
                    return pooled;
                }
                pooled.Dispose();
                size += 128;
            }
        }

        public static string GetWindowTitle(IntPtr hwnd)
        {
            using (var pooled = RentWindowTitle(hwnd))
                return pooled == null ? null : new string((ReadOnlySpan<char>)pooled);
        }

        public static PooledArray<char>? RentWindowTitle(IntPtr hwnd)
        {
            int size = 128 * 2;
            while (true)
            {
                var pooled = ArrayPool<char>.Shared.UsingRent(size);
                pooled.Length = pooled.Array.Length;
                // GetWindowText returns 0 both for an empty title and on failure, so a window with
                // an empty title yields null, not an empty string.
                var read = GetWindowText(hwnd, pooled.Array);
                if (read <= 0)
                {
                    pooled.Dispose();
                    return null;
                }
                // Same growth as RentWindowClassName: a read that fills the buffer but for its
                // terminator counts as possibly truncated and is retried 128 chars larger.
                if (read < pooled.Array.Length - 1)
                {
                    pooled.Length = read;
                    return pooled;
                }
                pooled.Dispose();
                size += 128;
            }
        }

         // 是否为桌面窗口
        public static bool IsShellOrDesktopWindow(IntPtr hwnd)
        {
            // Classification uses the root ancestor, so any child of a desktop window counts too.
            var ancestor = GetRootWindow(hwnd);
            var cls = MatchWindowClass(ancestor, desktopClasses);
            // MatchWindowClass returns the array's own string instance, so this compares against
            // the first desktop class directly.
            if (cls == StringTable.GetString35())
                return true;

            RECT shellWndRect, wndRect;
            // Only the other desktop class reaches here with a non-null cls. It counts only when
            // its rectangle equals the shell window's rectangle.
            if (cls != null
                && GetWindowRect(GetShellWindow(), out shellWndRect)
                && GetWindowRect(ancestor, out wndRect) 
                && RectConversions.IsSameAs(shellWndRect, wndRect))
                return true;

            return false;
        }

         // 普通win32 explorer窗口(包括Internet Explorer)
        public static bool IsExplorerWindow(IntPtr hwnd)
        {
            return MatchWindowClass(GetRootWindow(hwnd), explorerClasses) != null;
        }

         // explorer窗口的话返回窗口地址(from url属性)
        public static string GetExplorerFolderPath(IntPtr hwnd)
        {
            // Desktop windows map to the user's Desktop folder without asking the shell.
            if (IsShellOrDesktopWindow(hwnd))
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            string path = null;

            // ShellWindows is a COM collection of open shell windows. The finally block releases
            // it even if enumeration throws.
            var shellWindows = new ShellWindows();
            try
            {
                foreach (InternetExplorer ie in shellWindows)
                {
                    // A window matches when its host executable's lowercased file name equals a
                    // fixed StringTable value and its HWND equals the given hwnd. A child handle
                    // therefore matches nothing.
                    if (Path.GetFileNameWithoutExtension(ie.FullName)
                             .ToLower()
                             .Equals(StringTable.GetString36())
                         && hwnd == new IntPtr(ie.HWND))
                    {
                        var url = ie.LocationURL;
                        // Only well-formed absolute URLs are converted, through LocalPath. The
                        // loop keeps going, so the last match wins, and the result is null when
                        // nothing matches.
                        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                            path = new Uri(url).LocalPath;
                    }
                }
                return path;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shellWindows);
            }
        }

        // explorer窗口可能会显示内部控件，需要找到实际呈现内容的子窗口
        public static unsafe nint? FindChildWindow(IntPtr hwndAncestor)
        {
            // found lives on this stack frame and its address goes to the callback.
            // EnumChildWindows returns only after all callbacks have run, so the pointer stays
            // valid.
            IntPtr found = IntPtr.Zero;

            // Children are searched only under windows of one fixed class. For any other window,
            // found stays zero.
            if (HasWindowClass(hwndAncestor, StringTable.GetString37()))
                PInvoke.User32.EnumChildWindows(hwndAncestor, childCallbackPtr, new IntPtr((void*)&found));
            if (found != IntPtr.Zero)
                return found;

            // Null rather than IntPtr.Zero lets callers write FindChildWindow(h) ?? h.
            return null;
        }

        public static bool IsKnownHostWindow(IntPtr hwnd)
        {
            // Checks the class of hwnd itself, not of its root.
            return MatchWindowClass(hwnd, hostClasses) != null;
        }

        public static bool MatchesKnownHostClass(ReadOnlySpan<char> cls)
        {
            // Same test as IsKnownHostWindow for a class name the caller already holds.
            foreach (var s in hostClasses)
                if (cls.SequenceEqual(s))
                    return true;
            return false;
        }


        // 获取窗口所属进程id
        public static int GetWindowProcessId(IntPtr hwnd)
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            return pid;
        }

        // 获取窗口的最上层祖先
        public static IntPtr GetRootWindow(IntPtr hwnd)
        {
            // GA_ROOT follows parents only, not owners.
            return GetAncestor(hwnd, GetAncestorFlags.GA_ROOT);
        }

        //-------------for settings
        public static void OpenPathWithShell(string path)
        {

            // UseShellExecute opens the path with whatever the shell has registered for it.
            // Disposing the Process object does not end the launched process.
            using (var p = new Process())
            {
                p.StartInfo.FileName = path;
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
        }

        public static CmdOutput RunCommand(string name, string arguments = "", string input = null, ReadOnlySpan<(string, string)> environment = default, string workDir = null)
        {
            var proc = StartCommand(name, arguments, input, environment, workDir);
            // Reads stderr alongside stdout, so that neither pipe fills and blocks the child,
            // then waits for it to exit.
            var stdError = proc.StandardError.ReadToEndAsync();
            // Stdout is read on this thread while stderr drains in the background. .Result then
            // waits for stderr to reach its end.
            var output = new CmdOutput() { Proc = proc, StdOut = proc.StandardOutput.ReadToEnd(), StdError = stdError.Result };
            // Proc stays in the result undisposed, so the caller owns it.
            proc.WaitForExit();
            return output;
        }
        public static Process StartCommand(string name, string arguments = "", string input = null, ReadOnlySpan<(string, string)> environment = default, string workDir = null)
        {
            // All three streams are redirected, and with no shell and no window the child runs
            // hidden. A null workDir falls back to a fixed StringTable value.
            var proc = new Process() { StartInfo = 
            {
                FileName = name,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workDir ?? StringTable.GetString10(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }};
            // StartInfo.Environment starts with this process's variables, so adding a name that
            // already exists throws ArgumentException.
            foreach (var tup in environment)
                proc.StartInfo.Environment.Add(tup.Item1, tup.Item2);
            proc.Start();
            // The input is sent as one line and stdin is then closed, so the child sees end of
            // input. With null or empty input, stdin stays open for the caller.
            if (!String.IsNullOrEmpty(input))
            {
                proc.StandardInput.WriteLine(input);
                proc.StandardInput.Flush();
                proc.StandardInput.Close();
            }

            return proc;
        }

        public static Process StartConfiguredProcess(string input, ReadOnlySpan<(string key, string value)> environment = default, string workDir = null)
        {
            // The program and its arguments come from fixed StringTable values. Only input,
            // environment and working directory vary.
            return StartCommand(StringTable.GetString38(), StringTable.GetString39(), input, environment, workDir);
        }

        public static CmdOutput RunConfiguredCommand(string input, ReadOnlySpan<(string key, string value)> environment = default, string workDir = null)
        {
            return RunCommand(StringTable.GetString38(), StringTable.GetString39(), input, environment, workDir);
        }

        //--------------other

        public static string GetProcessAppUserModelId(int pid)
        {
            using (var proc = (NativeHandle)Kernel32Ex.OpenProcess(0x1000, false, pid))
                return GetAppUserModelId(proc);
        }

        public static PooledArray<char>? RentProcessAppUserModelId(int pid)
        {
            using (var proc = (NativeHandle)Kernel32Ex.OpenProcess(0x1000, false, pid))
                return RentAppUserModelId(proc);
        }

        public static string GetAppUserModelId(IntPtr hproc)
        {
            using var pooled = RentAppUserModelId(hproc);
            return pooled == null ? null : new string(pooled.Array, 0, pooled.Length);
        }

        public static PooledArray<char>? RentAppUserModelId(IntPtr hproc)
        {
            var capacityChars = 128;
            var buf = ArrayPool<char>.Shared.UsingRent(capacityChars);
            var ret = Kernel32Ex.GetApplicationUserModelId(hproc, ref capacityChars, buf.Array);
            // Error code 122 means the 128-char buffer was too small. capacityChars now holds the
            // needed size, so a second buffer of that size is rented and the call is retried once.
            if (ret == 122 /*ERROR_INSUFFICIENT_BUFFER, buf size too small*/)
            {
                buf.Dispose();
                var buf2 = ArrayPool<char>.Shared.UsingRent(capacityChars);
                if (Kernel32Ex.GetApplicationUserModelId(hproc, ref capacityChars, buf2.Array) == 0 /*ERROR_SUCCESS*/)
                {
                    // capacityChars counts the terminator. For example, a 20-char id reports 21,
                    // so Length becomes 20.
                    buf2.Length = capacityChars - 1;
                    return buf2;
                }
                buf2.Dispose();
                return null;
            }
            else if (ret == 0 /*ERROR_SUCCESS*/)
            {
                buf.Length = capacityChars - 1;
                return buf;
            }
            // Any other error code releases the buffer and returns null.
            buf.Dispose();
            return null;
        }

        // returns the pids of currently running processes
        public static PooledArray<uint>? RentProcessIds()
        {
            int cap = 1024;
            while (true)
            {
                var pidBuf = ArrayPool<uint>.Shared.UsingRent(cap);
                // Capacity is raised to the array the pool actually gave, so the native call may
                // fill all of it.
                cap = pidBuf.Length = pidBuf.Array.Length; // take as much of the pool as possible

                if (!PInvoke.PsapiEx.EnumProcesses(pidBuf.Array, (uint)(cap * sizeof(uint)), out uint retByteLen))
                {
                    pidBuf.Dispose();
                    return null;
                }

                // EnumProcesses reports bytes, so dividing by sizeof(uint) gives the number of
                // pids.
                var npids = (int)(retByteLen / sizeof(uint));
                // A completely full buffer may mean there were more processes than slots. For
                // example, 1024 slots returning 4096 bytes gives 1024 pids, so the call is retried
                // with 512 more slots.
                if (npids != cap)
                {
                    pidBuf.Length = npids;
                    return pidBuf;
                }
                pidBuf.Dispose();
                cap += 512;
            }
        }

        // 获取路径(或AppUserModelId)与name相同的进程pid
        public static void CollectProcessesByPath(ReadOnlySpan<char> name, List<IntPtr> pids)
        {
            // A rooted name is compared with executable paths. Any other name is treated as an
            // AppUserModelId.
            var byAppUserModelId = !Path.IsPathRooted(name);

            using (var pidBuf = RentProcessIds())
            foreach(var pid in pidBuf)
            {
                // Each pid's buffer is returned to the pool after the comparison. Matches are
                // appended to pids without clearing it or checking for duplicates.
                using (var path = byAppUserModelId ? RentProcessAppUserModelId((int)pid) : RentProcessFilePath((int)pid))
                    if (path != null && SpanEquals(path, name))
                        pids.Add((IntPtr)pid);
            }
        }

        public static bool IsTopLevelAppWindow(IntPtr hwnd)
        {
            // A window qualifies only when it is enabled, visible and not a child, and also
            // neither transparent nor no-activate.
            var ws = (WindowStyles)GetWindowLong(hwnd, WindowLongIndexFlags.GWL_STYLE);
            if ((ws & WindowStyles.WS_DISABLED) == 0 &&
                (ws & WindowStyles.WS_CHILD) == 0 &&
                (ws & WindowStyles.WS_VISIBLE) != 0)
            {
                var ws2 = (WindowStylesEx)GetWindowLong(hwnd, WindowLongIndexFlags.GWL_EXSTYLE);
                return (ws2 & WindowStylesEx.WS_EX_TRANSPARENT) == 0 &&
                       (ws2 & WindowStylesEx.WS_EX_NOACTIVATE) == 0;
            }
            return false;
        }

        // 可以看成对一些枚举窗口函数的包装，避免写重复的lambda表达式
        public static void EnumerateMatchingWindows(string focusedName, List<IntPtr> hwnds, List<IntPtr> pids)
        {
            // The three arguments travel to the native callback as one pooled object array. The
            // GCHandle keeps it reachable and turns it into the IntPtr the callback gets back.
            using (var buf = ArrayPool<object>.Shared.UsingRent(3))
            {
                buf[0] = focusedName;
                buf[1] = hwnds;
                buf[2] = pids;

                var handle = GCHandle.Alloc(buf.Array);
                PInvoke.User32.EnumWindows(enumWindowsCallback, (IntPtr)handle);
                // EnumWindows returns only after every callback has run, so freeing the handle
                // here is in order.
                handle.Free();

            }
        }

        // 检查是否以管理员身份运行
        public static bool IsElevated()
        {
            // Stays 0 when the token cannot be opened or queried, so any failure reports not
            // elevated.
            int elevation = 0;

            using (var processHandle = Kernel32.GetCurrentProcess())
            {
                if (AdvApi32.OpenProcessToken(processHandle.DangerousGetHandle(), AdvApi32.KEY_READ, out var hToken))
                {
                    using (hToken)
                    {
                        var size = Marshal.SizeOf(elevation);
                        var ptr = Marshal.AllocHGlobal(size);

                        // TokenElevation fills one int, and any non-zero value means the process
                        // is elevated.
                        if (AdvApi32.GetTokenInformation(hToken, AdvApi32.TOKEN_INFORMATION_CLASS.TokenElevation, ptr, size, out var retSize))
                        {
                            elevation = Marshal.ReadInt32(ptr);
                        }
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                return elevation != 0;
            }
        }

        //----------------------------- private


        static string[] explorerClasses = new string[] {
            StringTable.GetString40(),
            StringTable.GetString41(),
        };
        /// <summary>
        /// Order matters: IsShellOrDesktopWindow treats the first entry as desktop outright and
        /// checks the second against the shell window's rectangle.
        /// </summary>
        static string[] desktopClasses = new string[] {
            StringTable.GetString35(),
            StringTable.GetString42(),
        };
        private static readonly string[] hostClasses = new[]
        {
            StringTable.GetString43(),
            StringTable.GetString44(),
        };

        // directly invocable from c/c++ code, hence the static
        static readonly ChildCallback childCallback = TryCaptureHost;
        /// <summary>
        /// The delegate is kept in a static field so it is never collected. If it were, this
        /// function pointer given to native code would no longer be valid.
        /// </summary>
        static readonly IntPtr childCallbackPtr = Marshal.GetFunctionPointerForDelegate(childCallback);
        /// <summary>
        /// Also held statically, so the delegate lives as long as EnumWindows may call it.
        /// </summary>
        static WNDENUMPROC enumWindowsCallback = VisitPackageWindow;

        /// <summary>
        /// The one of classes that is the window's class name, or null.
        /// </summary>
        static string MatchWindowClass(IntPtr hwnd, string[] classes)
        {
            // The returned string is the array's own instance, which lets callers compare it with
            // ==.
            using (var cls = RentWindowClassName(hwnd))
            {
                if (cls != null)
                    foreach (var c in classes)
                        if (SpanEquals(cls, c))
                            return c;
            }
            return null;
        }

        internal static string Cached(ReadOnlySpan<char> exact, List<string> cache)
        {
            // A linear search, so the cost grows with the number of distinct executables seen.
            foreach (var exe in cache)
                if (SpanEquals(exact, exe))
                    return exe;

            return cache.Added(new string(exact)); // exact is pooled string
        }

        /// <summary>
        /// Its signature matches a native child-enumeration callback, so it can go through
        /// Marshal.GetFunctionPointerForDelegate.
        /// </summary>
        private delegate bool ChildCallback(IntPtr hwnd, IntPtr result);
        // gets 1st child whose class is a known host class
        unsafe static bool TryCaptureHost(IntPtr child, IntPtr result)
        {
            // Returning true keeps enumerating. Returning false stops at the first host-class
            // child, which is stored through result.
            if (MatchWindowClass(child, hostClasses) == null)
                return true;

            *(IntPtr*)result = child;
            return false;
        }

        static bool VisitPackageWindow(IntPtr hwnd, IntPtr lp)
        {
            // Recovers the object array packed by EnumerateMatchingWindows.
            var args = (object[])GCHandle.FromIntPtr(lp).Target;
            var focusedName = (string)args[0];
            var hwnds = (List<IntPtr>)args[1];
            var pids = (List<IntPtr>)args[2];

            var byAppUserModelId = !Path.IsPathRooted(focusedName);

            // For AppUserModelId matching, a host-class child, when there is one, replaces the
            // top-level window. It is used both for the pid lookup and as the stored handle.
            if (byAppUserModelId)
                hwnd = FindChildWindow(hwnd) ?? hwnd;

 
            var pid = GetWindowProcessId(hwnd);
            using (var pFileName = byAppUserModelId ? RentProcessAppUserModelId(pid) : RentProcessFilePath(pid))
                if (pFileName is object && SpanEquals(pFileName, focusedName))
                {
                    // Contains keeps both lists free of duplicates across all the windows visited.
                    if (!hwnds.Contains(hwnd))
                        hwnds.Add(hwnd);
                    if (!pids.Contains((IntPtr)pid))
                        pids.Add((IntPtr)pid);
                }

            // Always true, so every top-level window is visited.
            return true;
        }
    }
}
