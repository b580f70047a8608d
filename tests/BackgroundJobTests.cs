/*
 * Drives the headless App through Kit to check its background jobs: muting by the focused app,
 * reopening the audio device, and the version check. It also holds three plain checks on command
 * running, version ordering and preference serialization. Each Avalonia test starts with
 * Kit.Reset, which restores first-start preferences and focuses xlogo, so xlogo is the foreground
 * app. Sound is judged by marking the end of the WAV output and counting the clicks after it. The
 * update tests route HttpClient through a local listener that is set as the default proxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App2;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DortaRa.StdEx;
using DortaRa.TickeysMac;
using DortaRa.TickeysWin;
using Newtonsoft.Json;
using Xunit;

namespace KeySound.Tests
{
    /// <summary>
    /// What App sets going at start: muting by the foreground app, following the default audio
    /// device, and the update check.
    /// </summary>
    public class BackgroundJobTests
    {
        [AvaloniaFact]
        public async Task TheExceptionMutesAnAppWithPowerOnAndIsTheOnlyOneThatPlaysWithPowerOff()
        {
            await Kit.Reset();
            var menu = await Kit.OpenMainMenu();
            // Kit.Reset focused xlogo, and the foreground watcher reports it as the current app.
            Assert.Equal("xlogo", menu.ViewModel.ForegroundApp);
            // With power on, the toggle excludes xlogo by adding it to BlackList and leaves
            // WhiteList empty.
            menu.ViewModel.ToggleExcludeCurApp(null);
            Assert.Equal(new[] { "xlogo" }, Prefs.Shared.BlackList);
            Assert.Empty(Prefs.Shared.WhiteList);
            // Muting follows the list change some time later rather than at once, so this waits up
            // to 1.5 s for ShouldPlayAudio to drop.
            await Kit.Until(() => !Kit.App.ShouldPlayAudio.Value, 1500);
            var mark = Kit.Mark();
            await Kit.Type("ab");
            // With zero expected, ClicksSince stops waiting at once but then settles a full
            // second, so a late click would still be counted.
            Assert.Empty(await Kit.ClicksSince(mark, 0));

            // With power off, xlogo counts as not excluded even though it is on BlackList, and the
            // same toggle adds it to WhiteList, making it the one app that plays.
            menu.ViewModel.Enabled = false;
            Assert.False(menu.ViewModel.IsCurAppExcluded);
            menu.ViewModel.ToggleExcludeCurApp(null);
            Assert.Equal(new[] { "xlogo" }, Prefs.Shared.WhiteList);
            await Kit.Until(() => Kit.App.ShouldPlayAudio.Value, 1500);
            mark = Kit.Mark();
            await Kit.Type("ab");
            Assert.Equal(2, (await Kit.ClicksSince(mark, 2)).Count);

            // The list is cleared directly rather than through the view model, and muting must
            // still follow it.
            Prefs.Shared.WhiteList.Clear();
            await Kit.Until(() => !Kit.App.ShouldPlayAudio.Value, 1500);
            Assert.False(Kit.App.ShouldPlayAudio.Value);
        }

        [AvaloniaFact]
        public async Task AfterTheDefaultDeviceChangesTypingStillPlays()
        {
            await Kit.Reset();
            // Reopening the device starts the WAV file over, so a size below this one shows that
            // the reopen happened.
            var before = new FileInfo(Kit.WavFile).Length;
            // SIGUSR1 stands for Windows' "default device changed" here; the device is opened
            // anew, and its WAV output with it.
            Process.Start("kill", $"-USR1 {Environment.ProcessId}").WaitForExit();
            // Until gives up silently after its 4 s default, so the assertion on the next line is
            // what fails the test.
            await Kit.Until(() => new FileInfo(Kit.WavFile).Length < before);
            Assert.True(new FileInfo(Kit.WavFile).Length < before);

            var mark = Kit.Mark();
            await Kit.Type("ab");
            // Typing after the reopen must reach the new device: two keys give two clicks.
            Assert.Equal(2, (await Kit.ClicksSince(mark, 2)).Count);
        }

        /// <summary>
        /// A version service on this machine, which the check reaches as its HTTP proxy; it
        /// answers every request with the given version.
        /// </summary>
        sealed class VersionService : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, and LocalEndpoint reports it once Start
            /// has run.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The request line of the last connection; as a proxy, it sees the absolute URL that
            /// the check asked for.
            /// </summary>
            public string Request;

            public VersionService(string version)
            {
                listener.Start();
                // The default proxy is process-wide, so it stays set after Dispose and later
                // requests still go to this endpoint.
                HttpClient.DefaultProxy = new WebProxy("http://" + listener.LocalEndpoint);
                // When Dispose stops the listener, the pending accept throws and the loop ends.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        using var client = await listener.AcceptTcpClientAsync();
                        using var stream = client.GetStream();
                        // Only the request line is read; the headers are left unread before the
                        // reply is written.
                        Request = new StreamReader(stream).ReadLine();
                        var body = JsonConvert.SerializeObject(new { Version = version, WhatsNew = "Quieter clicks" });
                        await stream.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                    }
                });
            }

            public void Dispose() => listener.Stop();
        }

        /// <summary>
        /// This is null when no offer window is open.
        /// </summary>
        static NewVersionWindow Offered => Kit.Windows.OfType<NewVersionWindow>().SingleOrDefault();

        [AvaloniaFact]
        public async Task ANewerVersionIsOfferedUntilItIsSkipped()
        {
            await Kit.Reset();
            // Reset does not clear SkipVersion, and this test sets it itself, so it is cleared
            // first.
            Prefs.Shared.SkipVersion = null;
            using var service = new VersionService("1.1.0");

            await NewVersionWindow.CheckUpdateAsync(0);
            Assert.Equal("GET http://www.makerworks.example/keysound/version?lang=en HTTP/1.1", service.Request);
            var offer = (TextTriple)Offered.DataContext;
            // The running version is 1.0.0, below the served 1.1.0; Key, Label and Path carry the
            // current version, the new version and the what's-new text.
            Assert.Equal(("1.0.0", "1.1.0", "Quieter clicks"), (offer.Key, offer.Label, offer.Path));

            // Skip closes the offer and writes the skipped version to prefs.json at once.
            Offered.Click(Offered.GetVisualDescendants().OfType<Button>().Single(b => "Skip this version".Equals(b.Content)));
            Assert.Null(Offered);
            Assert.Contains("\"SkipVersion\": \"1.1.0\"", File.ReadAllText(Kit.PrefsFile));

            // A second check against the same 1.1.0 offers nothing, because that version now
            // matches SkipVersion.
            await NewVersionWindow.CheckUpdateAsync(0);
            Assert.Null(Offered);
        }

        [AvaloniaFact]
        public async Task TheSameVersionOrNoServiceOffersNothing()
        {
            await Kit.Reset();
            using (var service = new VersionService("1.0.0"))
            {
                // The service is reached, since Request is set, but an equal version offers
                // nothing.
                await NewVersionWindow.CheckUpdateAsync(0);
                Assert.NotNull(service.Request);
                Assert.Null(Offered);
            }
            // The listener is stopped while the proxy setting remains, so the request fails; the
            // check logs the failure instead of throwing.
            await NewVersionWindow.CheckUpdateAsync(0);
            Assert.Null(Offered);
            Assert.Contains("The update check failed", File.ReadAllText(Path.Combine(TestApp.Dir, "KeySound", "log.txt")));
        }

        [Fact]
        public void ACommandThatFillsItsErrorPipeBeforeEndingItsOutputStillReturns()
        {
            // stderr receives 200000 bytes before stdout writes anything, more than a typical pipe
            // buffer holds, so RunCommand returns only if it drains both streams together.
            var run = Task.Run(() => WindowHelper.RunCommand("sh", "-c \"head -c 200000 /dev/zero >&2; echo done\""));
            // Running on a task lets a hang fail the test after 10 s instead of blocking it.
            Assert.True(run.Wait(10000));
            Assert.Equal(("done\n", 200000), (run.Result.StdOut, run.Result.StdError.Length));
        }

        [Fact]
        public void VersionsCompareNumberByNumber()
        {
            SmallStack<int> v(params int[] parts) => new SmallStack<int>(parts);
            // 10 beats 9 as a number, where a text comparison would rank it lower.
            Assert.True(v(1, 0, 10).Gt(v(1, 0, 9)));
            // The first part decides the order: 0 < 1, whatever follows.
            Assert.False(v(0, 10, 0).Gt(v(1, 0, 0)));
            // A missing trailing part compares as equal to 0, so neither 1.2 nor 1.2.0 is greater
            // than the other.
            Assert.False(v(1, 2).Gt(v(1, 2, 0)));
            Assert.False(v(1, 2, 0).Gt(v(1, 2)));
        }

        [Fact]
        public void PreferencesRoundTripThroughTheProgramsSerializer()
        {
            // Save is set so the test can show that the delegate is left out of the JSON.
            var changed = new Prefs { SkipVersion = "2.0.0", Save = () => { } };
            changed.Enabled.Value = false;
            changed.Gain.Value = 0.5f;
            changed.Scheme.Value = "thock";
            changed.BlackList.Add("xlogo");
            // The program's own settings are used in both directions, so this checks the format it
            // actually saves with.
            var json = JsonConvert.SerializeObject(changed, App.SerializerSettings);

            var read = new Prefs();
            // Populate writes into an existing Prefs instead of constructing one.
            JsonSerializer.Create(App.SerializerSettings).Populate(new StringReader(json), read);
            Assert.Equal((false, 0.5f, "thock", "2.0.0"), (read.Enabled.Value, read.Gain.Value, read.Scheme.Value, read.SkipVersion));
            Assert.Equal(new[] { "xlogo" }, read.BlackList);
            Assert.DoesNotContain("Save", json);
        }
    }
}
