/*
 * Types with xdotool on the X display while the headless App runs, then counts the clicks in the
 * WAV output after a mark. Schemes are told apart by pitch, measured from zero crossings. The
 * tests cover which key events sound, including releases, repeats, shifted keys, modifiers and
 * simulated keys. They also cover Sound playing after failed plays and the timing limit on the
 * menu key sequence.
 */
using System.IO;
using System.Threading.Tasks;
using App2;
using Avalonia.Headless.XUnit;
using DortaRa.TickeysMac;
using Xunit;

namespace KeySound.Tests
{
    /// <summary>
    /// Keys typed anywhere on the display play the current scheme through App's keyboard hook.
    /// </summary>
    public class TypingTests
    {
        [AvaloniaFact]
        public async Task EachTypedKeyClicksInTheCurrentSchemesSound()
        {
            await Kit.Reset();
            var mark = Kit.Mark();
            await Kit.Type("ab c");
            // "ab c" is four keys, space included, so four clicks are expected.
            var clicks = await Kit.ClicksSince(mark, 4);
            Assert.Equal(4, clicks.Count);
            // The click scheme sounds within 1200 to 2600 Hz and thock within 200 to 700 Hz, so
            // the two ranges tell the schemes apart.
            Assert.All(clicks, c => Assert.InRange(c.Hz, 1200, 2600));

            Prefs.Shared.Scheme.Value = "thock";
            mark = Kit.Mark();
            await Kit.Type("ab");
            clicks = await Kit.ClicksSince(mark, 2);
            Assert.Equal(2, clicks.Count);
            Assert.All(clicks, c => Assert.InRange(c.Hz, 200, 700));
        }

        [AvaloniaFact]
        public async Task ReleasesRepeatsAndShiftedKeysAreSilent()
        {
            await Kit.Reset();
            var mark = Kit.Mark();
            // A second press with no release between is an auto-repeat.
            await Kit.Xdo("keydown", "a", "keydown", "a", "keyup", "a");
            await Kit.Xdo("key", "shift+b");
            // Only the first press of a sounds; its repeat, its release and shift+b stay silent.
            Assert.Single(await Kit.ClicksSince(mark, 1));
        }

        [AvaloniaFact]
        public async Task ASoundStillPlaysAfterOpenALRefusedItMoreTimesThanThereAreSources()
        {
            await Kit.Reset();
            // This Sound is made directly from the click scheme's first file, outside the keyboard
            // hook.
            using var sound = Sound.FromFile(Path.Combine(AppEnvironment.GetBaseDirectory(), "Resources", "sounds", "click", "key1.wav"));
            // OpenAL refuses a negative pitch; Sound keeps four sources.
            sound.Pitch = -1f;
            // Five refused plays are one more than the four sources.
            for (var i = 0; i < 5; i++)
                sound.Play();
            sound.Pitch = 1f;
            var mark = Kit.Mark();
            // With the pitch restored, one play must still be heard.
            sound.Play();
            Assert.Single(await Kit.ClicksSince(mark, 1));
        }

        [AvaloniaFact]
        public async Task ModifierKeysPlayOnlyWhenHandled()
        {
            await Kit.Reset();
            var mark = Kit.Mark();
            await Kit.Xdo("key", "Control_L");
            // Reset turned HandleModifierKeys off, so the first press is silent.
            Assert.Empty(await Kit.ClicksSince(mark, 0));

            Prefs.Shared.HandleModifierKeys.Value = true;
            await Kit.Xdo("key", "Control_L");
            // The same mark is kept: the earlier press added nothing, so a single click comes from
            // this second press.
            Assert.Single(await Kit.ClicksSince(mark, 1));
        }

        [AvaloniaFact]
        public async Task SimulatedKeysPlayOnlyWhenHandled()
        {
            await Kit.Reset();
            Prefs.Shared.HandleSimulatedKeys.Value = false;
            var mark = Kit.Mark();
            // xdotool's keys come through the XTEST device: simulated.
            await Kit.Type("ab");
            Assert.Empty(await Kit.ClicksSince(mark, 0));
        }

        [AvaloniaFact]
        public async Task TheKeySequenceOpensTheMainMenuOnlyWithUnderASecondBetweenKeys()
        {
            await Kit.Reset();
            await Kit.Type("zx");
            // 1.2 s between the two halves is over the one-second limit, so the sequence starts
            // over and no menu opens.
            await Task.Delay(1200);
            await Kit.Type("zx");
            await Task.Delay(500);
            Assert.Null(Kit.MainMenu);

            await Kit.Type("zxzx");
            // Typed at 400 ms per key, the four keys stay under the limit and the menu opens.
            await Kit.Until(() => Kit.MainMenu != null);
            Assert.NotNull(Kit.MainMenu);
        }
    }
}
