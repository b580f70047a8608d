/*
 * Builds the tray-style menu window: the constructor loads the layout, fills the control fields by
 * name, and then attaches pointer and keyboard handlers. Releasing the volume slider, or pausing
 * after Left/Right keys on the volume item, plays a preview through the view model's catalog.
 * Up/Down on the sound-packs and volume items moves the context menu selection, while Escape or
 * deactivation closes the window. Enter or Space acts on the selected scheme or settings entry,
 * and the Power checkbox also triggers an auto-pitch preview.
 */
using Avalonia.Reactive;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using System.Reactive.Disposables;
using System.Diagnostics;
using System.Threading.Tasks;
using App2;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;

namespace DortaRa.TickeysWin
{
    public partial class MainWindow : ReactiveWindow<MainMenuViewModel>
    {
        /// <summary>
        /// Each field gets the control with the quoted name, or null if none is found.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true, bool attachDevToolsIfDebug = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            this.MainContextMenu = this.FindControl<ContextMenu>("CONTEXTMENU_MAIN");
            this.PowerMenuItem = this.FindControl<MenuItem>("FOREVER");
            this.AutoPitchSwitch = this.FindControl<ToggleSwitch>("PITCH_MODE_TOGGLE");
            this.AutoPitchMenuItem = this.FindControl<MenuItem>("AUTO_PITCH");
            this.SchemesMenuItem = this.FindControl<MenuItem>("SCHEMES");
            this.VolumeMenuItem = this.FindControl<MenuItem>("VOLUME");
            this.VolumeSlider = this.FindControl<Slider>("VOLUME_SLIDER");
            this.SoundPacksMenuItem = this.FindControl<MenuItem>("SOUND_PACKS");
            this.SettingsMenuItem = this.FindControl<MenuItem>("SETTINGS");
            this.OpenSourceText = this.FindControl<TextBlock>("OPEN_SOURCE");
            this.PowerCheckBox = this.FindControl<CheckBox>("POWER");
        }

        public MainWindow()
        {
            // This must run before any handler is attached because the fields stay null until
            // FindControl fills them; a missing control name leaves its field null and the next
            // line that uses it throws.
            this.InitializeComponent(true, true);

            // events
            VolumeSlider.AddHandler(InputElement.PointerReleasedEvent, Slider_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            VolumeMenuItem.GotFocus += Volume_GotFocus;
            // Passing true lets already-handled key events through too. Throttle waits for 350 ms
            // of quiet before it emits the last key, so a run of arrow presses plays one preview
            // after the final press. AvaloniaScheduler keeps that emission on the UI thread.
            VolumeMenuItem.GetObservable(InputElement.KeyDownEvent, RoutingStrategies.Direct | RoutingStrategies.Bubble, true)
                .Where(e => e.Key == Key.Left || e.Key == Key.Right)
                .Throttle(TimeSpan.FromMilliseconds(350), AvaloniaScheduler.Instance)
                .Subscribe(e => OnVolumeKeydown(e));

            // One delegate is shared by both items; Tunnel routing runs it before the item's own
            // key handling.
            EventHandler<KeyEventArgs> topLevelKeydown = OnNavigationKeydown;
            SoundPacksMenuItem.AddHandler(InputElement.KeyDownEvent, topLevelKeydown, RoutingStrategies.Tunnel);
            VolumeMenuItem.AddHandler(InputElement.KeyDownEvent, topLevelKeydown, RoutingStrategies.Tunnel);
            // Tunnel routing lets Escape close the window before the menu handles it.
            AddHandler(InputElement.KeyDownEvent, CloseOnEscape, RoutingStrategies.Tunnel);
        }

        private void OnCommandKeydown(object? s, KeyEventArgs e)
        {
            // Space runs the command of any command-source sender with its own parameter; a null
            // Command does nothing.
            if (e.Key == Key.Space && s is ICommandSource c) c.Command?.Execute(c.CommandParameter);
        }

        /// <summary>
        /// This ends the whole application, not just this window, and ignores its argument.
        /// </summary>
        public void Quit(object _)
        {
            (App.Current!.ApplicationLifetime as IControlledApplicationLifetime).Shutdown();
        }

        private void CloseOnDeactivated(object? sender, EventArgs e)
        {
            // Closing deactivates an active window too; that one is hidden and closing already.
            if (IsVisible)
                this.Close();
        }
        
        /// <summary>
        /// Because it is async void, exceptions after the await are not returned to any caller.
        /// </summary>
        private async void OnOpened(object? sender, EventArgs e)
        {
            // Yield returns from the Opened handler first and runs the rest in a later
            // continuation.
            await Task.Yield();
            MainContextMenu.SelectedIndex = 0;

            // The platform's own window handle; 0 where it gives none.
            WindowHelper.FindActivatableWindow(TryGetPlatformHandle()?.Handle ?? 0);
        }

        private void CloseOnEscape(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        private void OnSchemeKeydown(object? s, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                // Subscribing with no handlers starts the observable that Execute returns and
                // discards its results.
                if (SchemesMenuItem.SelectedItem is SchemeViewModel scheme)
                    scheme.Select.Execute(scheme).Subscribe();
            }
        }

        private void OnSettingsKeydown(object? s, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                // A disabled checkbox is skipped and then falls through to the Open Source check,
                // which does not match it.
                if (SettingsMenuItem.SelectedItem is CheckBox checkbox && checkbox.IsEnabled)
                {
                    // IsChecked is a nullable bool, so true becomes false, false becomes true, and
                    // null stays null.
                    checkbox.IsChecked = !checkbox.IsChecked;

                    // Toggling Power also plays a preview that uses the view model's current
                    // AutoPitch value.
                    if (checkbox == PowerCheckBox)
                        AutoPitch_Tapped(null, null);
                    return;
                }

                if (SettingsMenuItem.SelectedItem == OpenSourceText)
                {
                    Open_Source(null, null);
                }
            }
        }

        private void AutoPitch_Tapped(object? sender, TappedEventArgs? e)
        {
            this.ViewModel.GetCatalog().PlayPreview(this.ViewModel.AutoPitch);
        }

        private void Open_Source(object? sender, TappedEventArgs? e)
        {
            // UseShellExecute opens AppInfo.SourceUrl through its shell association; .NET
            // defaults it to false.
            Process.Start(new ProcessStartInfo(AppInfo.SourceUrl) { UseShellExecute = true });
        }
    }
}
