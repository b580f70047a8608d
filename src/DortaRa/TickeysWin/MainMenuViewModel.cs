/*
 * Backs the main menu view by mapping its bindable properties onto shared preference values and an
 * effect catalog. Setters go through Set, which writes a preference only when it differs and
 * always raises PropertyChanged for the calling property. While the view is active, subscriptions
 * feed preference changes back through the same setters. The effect list is built once from the
 * catalog's schemes; selecting one stores its name as the current scheme and closes the menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using Avalonia;
using ReactiveUI;
using App2;
using DortaRa.TickeysMac;
using DortaRa.RxEx;

namespace DortaRa.TickeysWin
{
    public class MainMenuViewModel : ReactiveObject, IActivatableViewModel
    {
        private readonly string _foregroundApp;
        private readonly bool _hasForegroundApp;
        private readonly EffectCatalog _catalog;

        public string ForegroundApp
        {
            get { return _foregroundApp; }
        }

        public bool HasForegroundApp
        {
            get { return _hasForegroundApp; }
        }

        internal EffectCatalog GetCatalog() => _catalog;

        private readonly IReadOnlyList<SchemeViewModel> _effects;
        private readonly ReactiveCommand<SchemeViewModel, Unit> _selectEffect;

        public string Version
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3); }
        }

        public bool IsCurAppExcluded
        {
            // Reads the black list while enabled and the white list while disabled, so the meaning
            // of excluded flips with Enabled.
            get { return (Prefs.Shared.Enabled.Value ? Prefs.Shared.BlackList : Prefs.Shared.WhiteList).IndexOf(ForegroundApp) >= 0; }
            set
            {
                if (ForegroundApp == null)
                    throw new InvalidOperationException();
                var list = Prefs.Shared.Enabled.Value ? Prefs.Shared.BlackList : Prefs.Shared.WhiteList;
                if (value)
                {
                    // Adding only when absent keeps the app from appearing twice in the list.
                    if (list.IndexOf(ForegroundApp) < 0)
                        list.Add(ForegroundApp);
                }
                else
                    list.Remove(ForegroundApp);
                this.RaisePropertyChanged(nameof(IsCurAppExcluded));
            }
        }

        public bool Enabled
        {
            get { return Prefs.Shared.Enabled.Value; }
            set
            {
                Set(Prefs.Shared.Enabled, value);
                // Toggling Enabled swaps which list IsCurAppExcluded reads, so its binding is
                // refreshed as well.
                this.RaisePropertyChanged(nameof(IsCurAppExcluded));
            }
        }
        public void ToggleEnabled(object _)
        {
            Enabled = !Enabled;
        }

        public IReadOnlyList<SchemeViewModel> Effects
        {
            get { return _effects; }
        }

        public int SelectedEffectIndex
        {
            get { return GetCatalog().CurrentIndex.Value; }
            // The value must index the catalog's schemes; the setter stores the scheme's name,
            // while the getter reads the catalog's current index instead.
            set { Set(Prefs.Shared.Scheme, GetCatalog().Schemes[value].name); }
        }

        public double Gain
        {
            get { return Prefs.Shared.Gain.Value; }
            // Narrowed to float for storage, so the view may read back a slightly different
            // double.
            set { Set(Prefs.Shared.Gain, (float)value); }
        }

        public double Pitch
        {
            get { return Prefs.Shared.Pitch.Value; }
            set { Set(Prefs.Shared.Pitch, (float)value); }
        }

        public bool AutoPitch
        {
            get { return Prefs.Shared.EnableAutoPitch.Value; }
            set { Set(Prefs.Shared.EnableAutoPitch, value); }
        }

        public bool HandleModifierKeys
        {
            get { return Prefs.Shared.HandleModifierKeys.Value; }
            set { Set(Prefs.Shared.HandleModifierKeys, value); }
        }

        public bool HandleSimulatedKeys
        {
            get { return Prefs.Shared.HandleSimulatedKeys.Value; }
            set { Set(Prefs.Shared.HandleSimulatedKeys, value); }
        }

        public bool AutoStart
        {
            get
            {
                return Prefs.Shared.AutoStart.Value;
            }
            set { Set(Prefs.Shared.AutoStart, value); }
        }

        private readonly ViewModelActivator _activator = new ViewModelActivator();

        internal MainMenuViewModel(EffectCatalog catalog, string foregroundApp)
        {
            _foregroundApp = foregroundApp;
            // True only for a non-null name with a non-whitespace character; null, empty or "  "
            // all give false.
            _hasForegroundApp = !string.IsNullOrEmpty(foregroundApp?.Trim());
            _catalog = catalog;

            // The command is created before the scheme view models, which receive this, so it
            // already exists while they are built.
            _selectEffect = ReactiveCommand.Create<SchemeViewModel>(OnSelectEffect);
            _effects = GetCatalog().Schemes.Select(CreateSchemeViewModel).ToArray();

            this.WhenActivated(registerDispose =>
            {
                var pref = Prefs.Shared;
                // Each subscription writes back through a setter, where Set skips the unchanged
                // store but still raises PropertyChanged.
                registerDispose(pref.Enabled.Subscribe(v => Enabled = v));
                registerDispose(pref.Gain.Subscribe(v => Gain = v));
                registerDispose(pref.Pitch.Subscribe(v => Pitch = v));
                registerDispose(pref.EnableAutoPitch.Subscribe(v => AutoPitch = v));
                registerDispose(pref.HandleSimulatedKeys.Subscribe(v => HandleSimulatedKeys = v));
                registerDispose(pref.HandleModifierKeys.Subscribe(v => HandleModifierKeys = v));
            });
        }

        public ReactiveCommand<SchemeViewModel, Unit> SelectEffect
        {
            get { return _selectEffect; }
        }
        public void ToggleExcludeCurApp(object _)
        {
            IsCurAppExcluded = !IsCurAppExcluded;
        }

        public ViewModelActivator Activator => _activator;

        private void Set<T>(RxProp<T> obs, T val, [System.Runtime.CompilerServices.CallerMemberName]string propName = null)
        {
            // A value already stored may have come from elsewhere, so the view still hears of it.
            if (!EqualityComparer<T>.Default.Equals(obs.Value, val))
                obs.Value = val;
            // CallerMemberName supplies the setter's property, e.g. "Gain" when called from the
            // Gain setter.
            this.RaisePropertyChanged(propName);
        }

        public void OpenSndVol(object _)
        {
            Process.Start(new ProcessStartInfo("SndVol.exe") { UseShellExecute = true });
        }

        private void OnSelectEffect(SchemeViewModel scheme)
        {
            // Looks the name up by the view model's stored index, then closes the menu, passing
            // false.
            Prefs.Shared.Scheme.Value = GetCatalog().Schemes[scheme.Index].name;
            GetCatalog().CloseMainMenu(false);
        }

        /// <summary>
        /// Uses the indexed Select overload, so each view model holds its scheme's position in
        /// Schemes.
        /// </summary>
        private SchemeViewModel CreateSchemeViewModel(Scheme scheme, int index)
            => new SchemeViewModel(this, index);
    }
}
