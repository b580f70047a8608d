using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Headless;
using DortaRa.TickeysMac;
using DortaRa.TickeysWin;

namespace KeySound.Tests
{
    /// <summary>
    /// The ways a person uses the program, for the tests: typing on the X display, the windows
    /// the program shows, and what it plays, read back from OpenAL's WAV output.
    /// </summary>
    static class Kit
    {
        public static string WavFile => Path.Combine(TestApp.Dir, "out.wav");
        public static string PrefsFile => Path.Combine(TestApp.Dir, "KeySound", "prefs.json");
        public static string StubsPath => Path.Combine(FindUp("stubs"), "path");

        public static App App => (App)Application.Current;
        public static IReadOnlyList<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)App.ApplicationLifetime).Windows;
        public static MainWindow MainMenu => Windows.OfType<MainWindow>().FirstOrDefault();

        static Process otherApp;
        static bool started;

        public static string FindUp(string name)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, name)))
                    return Path.Combine(dir.FullName, name);
            throw new DirectoryNotFoundException(name);
        }

        /// <summary>
        /// Runs xdotool; awaiting it keeps the UI thread free, as it is while a person types.
        /// </summary>
        public static async Task Xdo(params string[] args)
        {
            using var p = Process.Start("xdotool", args);
            await p.WaitForExitAsync();
        }

        /// <summary>
        /// Types text with xdotool, about 100 ms between keys. (No "q": the other app, xlogo, quits on it.)
        /// </summary>
        public static Task Type(string text) => Xdo("type", "--delay", "400", text);

        public static async Task Until(Func<bool> done, int ms = 4000)
        {
            for (var t = 0; t < ms && !done(); t += 50)
                await Task.Delay(50);
        }

        /// <summary>
        /// Focuses a window of another program (xlogo), and waits for the program's foreground
        /// watcher (every 500 ms) to see it.
        /// </summary>
        public static async Task FocusOtherApp()
        {
            if (otherApp == null || otherApp.HasExited)
            {
                otherApp = Process.Start("xlogo");
                AppDomain.CurrentDomain.ProcessExit += (_, _) => otherApp.Kill();
            }
            await Xdo("search", "--sync", "--class", "xlogo", "windowfocus", "--sync");
            await Task.Delay(700);
        }

        /// <summary>
        /// The first-start preferences, no main menu open, the other app focused.
        /// </summary>
        public static async Task Reset()
        {
            // The main menu a first start shows comes 250 ms after it.
            if (!started)
                await Until(() => MainMenu != null, 1000);
            started = true;
            foreach (var w in Windows.ToArray())
                w.Close();
            var p = Prefs.Shared;
            p.Enabled.Value = true;
            p.Scheme.Value = "click";
            p.Gain.Value = 1f;
            p.EnableAutoPitch.Value = false;
            p.HandleModifierKeys.Value = false;
            p.HandleSimulatedKeys.Value = true;
            p.BlackList.Clear();
            p.WhiteList.Clear();
            await FocusOtherApp();
        }

        /// <summary>
        /// Opens the main menu as a person does, by typing the key sequence into the other app.
        /// </summary>
        public static async Task<MainWindow> OpenMainMenu()
        {
            await Type("zxzx");
            await Until(() => MainMenu?.IsActive == true);
            await Task.Delay(100);
            return MainMenu;
        }

        public static void Press(this TopLevel window, params Key[] keys)
        {
            foreach (var key in keys)
                window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        }

        public static void Click(this Window window, Control control)
        {
            var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        /// <summary>
        /// Where the WAV output ends now.
        /// </summary>
        public static int Mark() => Samples().Length;

        /// <summary>
        /// The clicks played since mark, waiting for at least expected of them (and a little for
        /// any more): each its peak level and its pitch in Hz (from zero crossings).
        /// </summary>
        public static async Task<List<(float Peak, double Hz)>> ClicksSince(int mark, int expected)
        {
            List<(float, double)> clicks = null;
            await Until(() => (clicks = Clicks(mark)).Count >= expected, 3000);
            await Task.Delay(expected == 0 ? 1000 : 400);
            return Clicks(mark);
        }

        static List<(float, double)> Clicks(int mark)
        {
            const int rate = 44100, gap = rate * 3 / 100;
            var s = Samples();
            var clicks = new List<(float, double)>();
            for (int i = mark, start = -1, last = -gap; i <= s.Length; i++)
            {
                if (i < s.Length && Math.Abs(s[i]) > 0.02f)
                {
                    if (i - last > gap)
                        start = i;
                    last = i;
                }
                else if (start >= 0 && (i == s.Length || i - last > gap))
                {
                    var seg = s[start..(last + 1)];
                    var crossings = seg.Zip(seg.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
                    clicks.Add((seg.Max(Math.Abs), crossings / 2.0 / (seg.Length / (double)rate)));
                    start = -1;
                }
            }
            return clicks;
        }

        static float[] Samples()
        {
            using var f = new FileStream(WavFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bytes = new byte[f.Length];
            f.ReadExactly(bytes);
            var data = bytes.AsSpan().IndexOf("data"u8) + 8;
            if (data < 8)
                return Array.Empty<float>();
            return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes.AsSpan(data, (bytes.Length - data) / 4 * 4)).ToArray();
        }
    }
}
