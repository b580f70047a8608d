/*
 * Starts the built KeySound executable as separate processes, each with XDG_CONFIG_HOME and TMPDIR
 * pointed at a fresh temp folder. It uses xdotool to see whether the main menu window is visible
 * on the X display. A first start shows the menu, a second start hands off to the running instance
 * and exits, and --exit ends the running one. Dispose deletes the folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KeySound.Tests
{
    /// <summary>
    /// The program as a person starts it, in processes of its own (one user's data each), on
    /// the X display.
    /// </summary>
    public class StartupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own home folder.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory("keysound-user-").FullName;
        string PrefsFile => Path.Combine(home, "KeySound", "prefs.json");

        Process Start(params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "KeySound"), args) { RedirectStandardError = true };
            start.Environment["XDG_CONFIG_HOME"] = home;
            // Its own instance lock and message pipe live in TMPDIR.
            start.Environment["TMPDIR"] = home;
            // OpenAL's null driver is used, so these processes play nothing.
            start.Environment["ALSOFT_DRIVERS"] = "null";
            return Process.Start(start);
        }

        static string Xdo(string args)
        {
            using var xdo = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true });
            return xdo.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// The window is matched by its exact title, KeySound.
        /// </summary>
        static bool MainMenuShown() => Xdo("search --onlyvisible --name ^KeySound$").Trim().Length > 0;

        static bool Within(int ms, Func<bool> done)
        {
            for (var t = 0; t < ms; t += 100, Thread.Sleep(100))
                if (done())
                    return true;
            return false;
        }

        [Fact]
        public void FirstStartShowsTheMainMenuAndLaterStartsReachTheRunningOne()
        {
            var first = Start();
            Assert.True(Within(10000, MainMenuShown));

            Xdo("key Escape");
            Assert.True(Within(3000, () => !MainMenuShown() && File.Exists(PrefsFile)));

            var second = Start();
            // The second start exits on its own, and the running first instance shows its menu
            // again.
            Assert.True(second.WaitForExit(10000));
            Assert.True(Within(3000, MainMenuShown));

            Start("--exit").WaitForExit(10000);
            Assert.True(first.WaitForExit(5000));
            // Standard error can only be read to its end once the process has exited, as it has by
            // this line.
            Assert.DoesNotContain("Exception", first.StandardError.ReadToEnd());

            var next = Start();
            Thread.Sleep(3000);
            // Once preferences exist, a start shows no menu and keeps running.
            Assert.False(next.HasExited || MainMenuShown());
            Start("--exit").WaitForExit(10000);
            Assert.True(next.WaitForExit(5000));
        }

        [Fact]
        public void QuitInTheMainMenuEndsTheProgram()
        {
            var run = Start();
            Assert.True(Within(10000, MainMenuShown));
            // Quit is the last item: a click 15 pixels above the window's bottom edge.
            var window = Xdo("search --onlyvisible --name ^KeySound$ getwindowgeometry --shell");
            // getwindowgeometry --shell prints KEY=value lines, and Substring(7) skips the
            // "HEIGHT=" prefix.
            var height = int.Parse(window.Split('\n').Single(l => l.StartsWith("HEIGHT=")).Substring(7));
            Xdo($"search --onlyvisible --name ^KeySound$ mousemove --window %1 40 {height - 15} click 1");
            Assert.True(run.WaitForExit(5000));
            Assert.Equal(0, run.ExitCode);
        }

        public void Dispose() => Directory.Delete(home, true);
    }
}
