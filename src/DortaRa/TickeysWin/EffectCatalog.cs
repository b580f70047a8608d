using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DortaRa.RxEx;
using DortaRa.TickeysMac;
using Newtonsoft.Json;

namespace DortaRa.TickeysWin
{
    /// <summary>
    /// The sound schemes, and the current scheme's sounds played with the chosen settings.
    /// </summary>
    public class EffectCatalog
    {
        // Auto pitch plays each sound at up to this much above or below the chosen pitch.
        const float AutoPitchRange = 0.2f;

        readonly string soundsDir;
        readonly Random random = new Random();
        Sound[] sounds = Array.Empty<Sound>();
        float volume = 1f, pitch = 1f;
        bool autoPitch, modifierKeys;

        public IReadOnlyList<Scheme> Schemes { get; }

        /// <summary>
        /// The current scheme, -1 for none. A change disposes the old sounds and loads the new.
        /// </summary>
        public RxProp<int> CurrentIndex { get; } = new RxProp<int>(-1);

        /// <summary>
        /// Key codes whose sound restarts rather than plays over itself.
        /// </summary>
        public List<int> Standalones { get; } = new List<int>();

        public EffectCatalog(string schemeListFile, string soundsDir)
        {
            this.soundsDir = soundsDir;
            Schemes = JsonConvert.DeserializeObject<List<Scheme>>(File.ReadAllText(schemeListFile));
            CurrentIndex.Subscribe(Load);
        }

        void Load(int index)
        {
            foreach (var sound in sounds)
                sound.Dispose();
            sounds = index < 0 || !Sound.IsValid
                ? Array.Empty<Sound>()
                : Schemes[index].files.Select(f => Sound.FromFile(Path.Combine(soundsDir, Schemes[index].name, f))).ToArray();
        }

        /// <summary>
        /// Plays the current scheme's sound for a key; a modifier key plays only when modifier
        /// keys are handled.
        /// </summary>
        public void Play(int code, bool isSpecial)
        {
            if (sounds.Length == 0 || (isSpecial && !modifierKeys))
                return;
            Play(sounds[Schemes[CurrentIndex.Value].GetSoundIndex(code)], autoPitch, Standalones.Contains(code));
        }

        /// <summary>
        /// Plays one sound of the current scheme at the current settings, so that a change is
        /// heard; autoPitch says whether auto pitch applies.
        /// </summary>
        public void PlayPreview(bool autoPitch)
        {
            if (sounds.Length > 0)
                Play(sounds[0], autoPitch, true);
        }

        void Play(Sound sound, bool varyPitch, bool restart)
        {
            sound.Gain = volume;
            sound.Pitch = varyPitch ? pitch * (1f + AutoPitchRange * (2f * random.NextSingle() - 1f)) : pitch;
            if (restart)
                sound.RePlay();
            else
                sound.Play();
        }

        public void SetVolume(float volume) => this.volume = volume;

        public void SetPitch(float pitch) => this.pitch = pitch;

        public void EnableAutoPitch(bool enable) => autoPitch = enable;

        public void HandleModifierKeys(bool handle) => modifierKeys = handle;

        /// <summary>
        /// Closes the main menu window: at once, or else after the current UI work is done.
        /// </summary>
        public void CloseMainMenu(bool immediately)
        {
            void close()
            {
                var windows = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.OfType<MainWindow>().ToArray();
                foreach (var window in windows ?? Array.Empty<MainWindow>())
                    window.Close();
            }

            if (immediately)
                close();
            else
                Dispatcher.UIThread.Post(close);
        }
    }
}
