/*
 * Handles the volume slider, the volume keys and Up/Down navigation, playing a non-pitched preview
 * or moving the context menu's selection by one item.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics.CodeAnalysis;

namespace DortaRa.TickeysWin
{
    partial class MainWindow
    {
        private void Slider_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            this.ViewModel?.GetCatalog()?.PlayPreview(false);
        }
        private void Volume_GotFocus(object? sender, GotFocusEventArgs e)
        {
            VolumeSlider.Focus();
        }
        private void OnVolumeKeydown(KeyEventArgs e)
        {
            this.ViewModel?.GetCatalog()?.PlayPreview(false);
        }

        private void OnNavigationKeydown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Marking it handled stops the menu item's own arrow handling; the selection
                // stops at either end rather than wrapping.
                e.Handled = true;
                // For example, Up at index 0 gives -1, and Down at the last index gives ItemCount.
                // Both fail the bounds check, so the selection stays where it is.
                var next = MainContextMenu.SelectedIndex + (e.Key == Key.Up ? -1 : 1);
                // The assignment updates SelectedIndex first, and then its container is focused; a
                // null container leaves focus where it was.
                if (next >= 0 && next < MainContextMenu.ItemCount)
                    MainContextMenu.ContainerFromIndex(MainContextMenu.SelectedIndex = next)?.Focus();
            }
        }
    }
}
