using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics.CodeAnalysis;

namespace DortaRa.TickeysWin
{
    partial class MainWindow
    {
        private void Slider_PointerReleased(object? sender, global::Avalonia.Input.PointerReleasedEventArgs e)
        {
            this.ViewModel?.GetCatalog()?.A(false);
        }
        private void Volume_GotFocus(object? sender, global::Avalonia.Input.GotFocusEventArgs e)
        {
            // Forwards focus so arrow keys reach the slider.
            VolumeSlider.Focus();
        }
        private void OnCancelKeydown(KeyEventArgs e)
        {
            this.ViewModel?.GetCatalog()?.A(false);
        }

        private void OnNavigationKeydown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Marking it handled stops the menu item's own arrow handling; the selection
                // stops at either end rather than wrapping.
                e.Handled = true;
                var next = TrayContextMenu.SelectedIndex + (e.Key == Key.Up ? -1 : 1);
                if (next >= 0 && next < TrayContextMenu.ItemCount)
                    TrayContextMenu.ContainerFromIndex(TrayContextMenu.SelectedIndex = next)?.Focus();
            }
        }
    }
}
