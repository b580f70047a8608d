using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using DortaRa.TickeysWin;
using Xunit;
using Xunit.Abstractions;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(KeySound.Tests.TestApp))]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("KeySound.Tests.StartupTestsFirst", "KeySound.Tests")]

namespace KeySound.Tests
{
    /// <summary>
    /// Runs the program's own App, wired as at a first start, on the headless platform.
    /// </summary>
    public static class TestApp
    {
        public static readonly string Dir = Directory.CreateTempSubdirectory("keysound-tests-").FullName;

        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        public static AppBuilder BuildAvaloniaApp()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Environment.SetEnvironmentVariable("TMPDIR", Dir);
            Environment.SetEnvironmentVariable("PATH", Kit.StubsPath + ":" + Environment.GetEnvironmentVariable("PATH"));
            // What plays goes to a WAV file: mono 32-bit float, as Kit reads it.
            File.WriteAllText(Path.Combine(Dir, "alsoft.conf"), $"[general]\ndrivers = wave\nchannels = mono\nsample-type = float32\n[wave]\nfile = {Kit.WavFile}\n");
            setenv("ALSOFT_CONF", Path.Combine(Dir, "alsoft.conf"), 1);
            Assembly.SetEntryAssembly(typeof(App).Assembly);
            return AppBuilder.Configure<App>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .UseReactiveUI()
                .AfterSetup(b => SetDesktopLifetime(b.Instance));
        }

        /// <summary>
        /// Avalonia takes no lifetime once set up, and the headless session gives none: the
        /// desktop lifetime the program starts with goes in before App wires itself, tracking the
        /// windows as Start() has it do.
        /// </summary>
        static void SetDesktopLifetime(Application app)
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = Array.Empty<string>(), ShutdownMode = ShutdownMode.OnExplicitShutdown };
            typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("BeforeInit", hidden).Invoke(lifetime, null);
            typeof(Application).GetField("_applicationLifetime", hidden).SetValue(app, lifetime);
        }
    }

    /// <summary>
    /// The program's instance lock is one per login session, which the test process shares with
    /// the programs it starts: those run first, before this process's own App takes the lock.
    /// </summary>
    public class StartupTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.EndsWith(nameof(StartupTests)) ? 0 : 1);
    }
}
