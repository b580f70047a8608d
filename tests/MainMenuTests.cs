/*
 * Opens the real main menu as a person would, by typing the key sequence into xlogo. It then
 * drives the menu with headless key presses, a slider release and clicks, and checks the shared
 * Prefs, the saved prefs.json and the files the program writes. Navigation wraps from the first
 * item up to Quit, and Right opens a submenu. Each test starts from Kit.Reset.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DortaRa.TickeysMac;
using Xunit;

namespace KeySound.Tests
{
    /// <summary>
    /// The main menu window and its view model, as App makes them, used with keys and the mouse.
    /// </summary>
    public class MainMenuTests
    {
        [AvaloniaFact]
        public async Task PickingASchemeWithTheKeyboardSwitchesTheSoundsAndClosesTheMenu()
        {
            await Kit.Reset();
            var menu = await Kit.OpenMainMenu();
            // The catalog is taken before the menu closes, so its index can be checked afterwards.
            var catalog = menu.ViewModel.GetCatalog();

            // Down to the schemes, Right opens them on the first, Down to the second, Enter.
            menu.Press(Key.Down, Key.Right, Key.Down, Key.Enter);
            // Choosing a scheme with Enter closes the whole menu.
            await Kit.Until(() => Kit.MainMenu == null);

            Assert.Null(Kit.MainMenu);
            Assert.Equal("thock", Prefs.Shared.Scheme.Value);
            // thock is the second scheme, so its index is 1.
            Assert.Equal(1, catalog.CurrentIndex.Value);
            Assert.Contains("\"thock\"", File.ReadAllText(Kit.PrefsFile));
        }

        [AvaloniaFact]
        public async Task PowerAndSettingsToggleWithTheKeyboardAndAreSavedOnClosing()
        {
            await Kit.Reset();
            // The shortcut appears in the autostart folder under the test config directory some
            // time after the change, hence the wait.
            Prefs.Shared.AutoStart.Value = true;
            var shortcut = Path.Combine(TestApp.Dir, "autostart", "KeySound.lnk");
            await Kit.Until(() => File.Exists(shortcut));
            Assert.Contains(System.Environment.ProcessPath, File.ReadAllText(shortcut));

            var menu = await Kit.OpenMainMenu();
            // The first item is power, and Enter turns it off at once.
            menu.Press(Key.Enter);
            Assert.False(Prefs.Shared.Enabled.Value);
            Assert.False(menu.PowerCheckBox.IsChecked);

            // Up wraps round to Quit, Up again to the settings; Right opens them; the third one.
            menu.Press(Key.Up, Key.Up, Key.Right, Key.Down, Key.Down, Key.Space);
            Assert.False(Prefs.Shared.AutoStart.Value);
            await Kit.Until(() => !File.Exists(shortcut));
            Assert.False(File.Exists(shortcut));

            // Escape closes the menu, and the file read next must already hold both changes.
            menu.Press(Key.Escape);
            Assert.Null(Kit.MainMenu);
            var saved = File.ReadAllText(Kit.PrefsFile);
            Assert.Contains("\"Enabled\": false", saved);
            Assert.Contains("\"AutoStart\": false", saved);
        }

        [AvaloniaFact]
        public async Task VolumeAndAutoPitchChangesPlayOneSoundAtTheNewSetting()
        {
            await Kit.Reset();
            var menu = await Kit.OpenMainMenu();

            var mark = Kit.Mark();
            // The gain takes effect on the pointer release raised next, as at the end of a drag.
            menu.VolumeSlider.Value = 0.25;
            menu.VolumeSlider.RaiseEvent(new PointerReleasedEventArgs(menu.VolumeSlider, null, menu, default, 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
            Assert.Equal(0.25f, Prefs.Shared.Gain.Value);
            var click = Assert.Single(await Kit.ClicksSince(mark, 1));
            // At a quarter of full gain, the click's peak must fall within 0.1 to 0.35.
            Assert.InRange(click.Peak, 0.1f, 0.35f);

            mark = Kit.Mark();
            // Switching auto pitch on also plays exactly one sound.
            menu.Click(menu.AutoPitchSwitch);
            Assert.True(Prefs.Shared.EnableAutoPitch.Value);
            Assert.Single(await Kit.ClicksSince(mark, 1));
        }

        [AvaloniaFact]
        public async Task TheSourcePageAndTheVolumeMixerOpen()
        {
            await Kit.Reset();
            var menu = await Kit.OpenMainMenu();
            // Each thing opened is recorded here as one line, in the order it was opened.
            var opened = Path.Combine(TestApp.Dir, "keysound-opened.log");

            // Settings (Up twice from the first), then the volume mixer, then the source page.
            menu.Press(Key.Up, Key.Up, Key.Right, Key.Up, Key.Up, Key.Up, Key.Enter);
            await Kit.Until(() => File.Exists(opened));
            // Down from the mixer reaches the source page.
            menu.Press(Key.Down, Key.Enter);
            await Kit.Until(() => File.ReadAllLines(opened).Length == 2);

            var lines = File.ReadAllLines(opened);
            Assert.Contains("volume mixer opened", lines[0]);
            Assert.EndsWith("opened https://www.makerworks.example/keysound/source", lines[1]);
        }
    }
}
