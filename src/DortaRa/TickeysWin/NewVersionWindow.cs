/*
 * Announces a newer app version in a window and checks for one in the background. CheckUpdateAsync
 * waits, fetches a JSON document from a URL built from the current language code, reads it into
 * VersionModel and compares its version numbers with the running version. When newer and not
 * marked as skipped, it opens this window with both versions and the release notes, unless one is
 * already showing. The static Showing flag, set by each window's Loaded and Closed events, is what
 * the check reads to prevent duplicates. The buttons open the download URL, persist the version as
 * skipped, or just close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using DortaRa.I18N;
using DortaRa.StdEx;
using DortaRa.TickeysMac;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Serialization;
using System.Threading.Tasks;
using NLog;
using App2;
using Strings;

namespace DortaRa.TickeysWin
{
    public partial class NewVersionWindow : Window
    {
        static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static so CheckUpdateAsync can read it without an instance; true from Loaded until
        /// Closed.
        /// </summary>
        public static bool Showing = false;

        public NewVersionWindow()
        {
            InitializeComponent();
            Loaded += (sender, args) => Showing = true;
            Closed += (sender, args) => Showing = false;
        }

        private void DownloadButton_OnTapped(object sender, TappedEventArgs e)
        {
            // UseShellExecute = true makes the OS open the URL with its default handler instead of
            // trying to run it as an executable.
            Process.Start(new ProcessStartInfo(AppInfo.DownloadUrl) { UseShellExecute = true});
            Close();
        }

        private void SkipButton_OnTapped(object sender, TappedEventArgs e)
        {
            // This stored label is later compared with the fetched Version string; the cast throws
            // if DataContext is not a TextTriple.
            TickeysMac.Prefs.Shared.SkipVersion = ((TextTriple)this.DataContext).GetLabel();
            // Saving at once keeps the skip across restarts.
            TickeysMac.Prefs.Shared.Save();
            Close();
        }

        private void OkButton_OnTapped(object sender, TappedEventArgs e)
        {
            Close();
        }

        private class VersionModel
        {
            public string Version { get; set; } = StringTable.GetString10();
            public string WhatsNew { get; set; } = StringTable.GetString10();
        }
        /// <summary>
        /// delay is in milliseconds, so the default waits one minute; any exception in fetching,
        /// parsing or comparing is logged by the catch below and not rethrown.
        /// </summary>
        public static async Task CheckUpdateAsync(int delay = 60 * 1000)
        {
            try
            {
                await Task.Delay(delay);

                var currentVersion = AppEnvironment.GetAppVersion();

                // Accepts compressed responses in any supported format and decompresses them
                // transparently.
                var handler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.All,
                };
                using (var http = new HttpClient(handler))
                {
                    string address = AppInfo.GetVersionUrl(LangDict.Shared.Code.Value);

                    logger.Info(StringTable.GetString185(), address);

                    await using (var jsonStream = await http.GetStreamAsync(address))
                    using (var jsonReader = new StreamReader(jsonStream))
                    using (var json = new JsonTextReader(jsonReader))
                    {
                        var jserializer = JsonSerializer.Create(new JsonSerializerSettings
                        {
                            ContractResolver = new DefaultContractResolver()
                        });

                        var version = jserializer.Deserialize<VersionModel>(json);

                        logger.Info(StringTable.GetString186(), string.Join('.', currentVersion), version?.Version);

                        // Each part of the version string becomes an int, e.g. "1.2.10" gives 1,
                        // 2, 10 if the separator is a dot; a non-numeric part makes int.Parse
                        // throw.
                        var latestVersion = new SmallStack<int>(version.Version.Split(StringTable.GetString8()).Select(int.Parse));

                        if (latestVersion.Gt(currentVersion))
                        {
                            // Exact string match, so only that one version is skipped; a later
                            // release is offered again.
                            if (version.Version == TickeysMac.Prefs.Shared.SkipVersion)
                            {
                                logger.Info(StringTable.GetString187(), version.Version);
                            }
                            else
                            {
                                logger.Info(StringTable.GetString188());
                                if(!Showing)
                                    new NewVersionWindow() { DataContext = new TextTriple(currentVersion.ToString(), latestVersion.ToString(), version.WhatsNew) }.Show();
                            }
                        }
                        else
                        {
                            logger.Info(StringTable.GetString189());
                        }
                    }
                }
            }
            catch(Exception e)
            {
                logger.Error(StringTable.GetString190(), e);
            }

            // Runs whether the check succeeded or failed, forcing a collection 100 ms after the
            // client and streams are disposed.
            _ = Task.Run(() =>
            {
                System.Threading.Thread.Sleep(100);
                GC.Collect();
            });
        }
        private void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape closes the window the same way the OK button does.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
