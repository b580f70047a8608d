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
        /// Field names differ from the XAML names; each field gets the control with the quoted
        /// name, or null if none is found.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true, bool attachDevToolsIfDebug = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            this.TrayContextMenu = this.FindControl<ContextMenu>("CONTEXTMENU_MAIN");
            this.SettingsMenuItem = this.FindControl<MenuItem>("FOREVER");
            this.PitchSwitch = this.FindControl<ToggleSwitch>("PITCH_MODE_TOGGLE");
            this.AboutMenuItem = this.FindControl<MenuItem>("AUTO_PITCH");
            this.SchemeMenuItem = this.FindControl<MenuItem>("SCHEMES");
            this.SearchMenuItem = this.FindControl<MenuItem>("VOLUME");
            this.VolumeSlider = this.FindControl<Slider>("VOLUME_SLIDER");
            this.NavigationMenuItem = this.FindControl<MenuItem>("SOUND_PACKS");
            this.CheckBoxMenuItem = this.FindControl<MenuItem>("SETTINGS");
            this.StatusText = this.FindControl<TextBlock>("OPEN_SOURCE");
            this.PinnedCheckBox = this.FindControl<CheckBox>("POWER");
        }

        public MainWindow()
        {
            // Must run first, since the control fields stay null until it assigns them.
            this.InitializeComponent(true, true);

            /// events
            VolumeSlider.AddHandler(InputElement.PointerReleasedEvent, Slider_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            SearchMenuItem.GotFocus += Volume_GotFocus;
            // handledEventsToo lets Left/Right arrive even after the slider handles them; the
            // throttle passes only the last key after 350 ms of quiet, on the UI thread.
            SearchMenuItem.GetObservable(InputElement.KeyDownEvent, RoutingStrategies.Direct | RoutingStrategies.Bubble, true)
                .Where(e => e.Key == Key.Left || e.Key == Key.Right)
                .Throttle(TimeSpan.FromMilliseconds(350), AvaloniaScheduler.Instance)
                .Subscribe(e => OnCancelKeydown(e));

            EventHandler<KeyEventArgs> topLevelKeydown = OnNavigationKeydown;
            // Tunnel routing handles Up/Down before child controls see them.
            NavigationMenuItem.AddHandler(InputElement.KeyDownEvent, topLevelKeydown, RoutingStrategies.Tunnel);
            SearchMenuItem.AddHandler(InputElement.KeyDownEvent, topLevelKeydown, RoutingStrategies.Tunnel);
            // Tunnel routing lets Escape close the window before the menu handles it.
            AddHandler(InputElement.KeyDownEvent, CancelShutdown, RoutingStrategies.Tunnel);
        }

        private void OnCommandKeydown(object? s, KeyEventArgs e)
        {
            if (e.Key == Key.Space && s is ICommandSource c) c.Command?.Execute(c.CommandParameter);
        }

        public void Quit(object _)
        {
            (App.Current!.ApplicationLifetime as IControlledApplicationLifetime).Shutdown();
        }

        private void ClosePlz(object? sender, EventArgs e)
        {
            // Closing deactivates an active window too; that one is hidden and closing already.
            if (IsVisible)
                this.Close();
        }
        
        private async void Open(object? sender, EventArgs e)
        {
            // The rest runs on a later dispatcher turn, after the current event finishes.
            await Task.Yield();
            TrayContextMenu.SelectedIndex = 0;

            // The platform's own window handle; 0 where it gives none.
            WindowHelper.FindActivatableWindow(TryGetPlatformHandle()?.Handle ?? 0);
        }

        private void CancelShutdown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        private void OnSchemeKeydown(object? s, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                // Execute returns a cold observable, so the command runs only once subscribed.
                if (SchemeMenuItem.SelectedItem is SchemeViewModel scheme)
                    scheme.Select.Execute(scheme).Subscribe();
            }
        }

        private void OnOtherKeydown(object? s, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                if (CheckBoxMenuItem.SelectedItem is CheckBox checkbox && checkbox.IsEnabled)
                {
                    // IsChecked is bool?, so a null state stays null.
                    checkbox.IsChecked = !checkbox.IsChecked;

                    if (checkbox == PinnedCheckBox)
                        AutoPitch_Tapped(null, null);
                    return;
                }

                if (CheckBoxMenuItem.SelectedItem == StatusText)
                {
                    Open_Source(null, null);
                }
            }
        }

        private void AutoPitch_Tapped(object? sender, global::Avalonia.Input.TappedEventArgs? e)
        {
            this.ViewModel.GetCatalog().A(this.ViewModel.AutoPitch);
        }

        private void Open_Source(object? sender, global::Avalonia.Input.TappedEventArgs? e)
        {
            // UseShellExecute opens AppInfo.Footer through its shell association; .NET defaults it
            // to false.
            Process.Start(new ProcessStartInfo(AppInfo.Footer) { UseShellExecute = true });
        }
    }
}
