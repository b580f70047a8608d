/*
 * Holds the window's menu, slider, toggle, text and checkbox controls as fields that
 * InitializeComponent fills by control name and the window's handlers then read.
 */
using Avalonia.Controls;

namespace DortaRa.TickeysWin
{
    partial class MainWindow
    {
        internal ContextMenu MainContextMenu;
        internal MenuItem PowerMenuItem;
        internal ToggleSwitch AutoPitchSwitch;
        internal MenuItem AutoPitchMenuItem;
        internal MenuItem SchemesMenuItem;
        internal MenuItem VolumeMenuItem;
        internal Slider VolumeSlider;
        internal MenuItem SoundPacksMenuItem;
        internal MenuItem SettingsMenuItem;
        internal TextBlock OpenSourceText;
        internal CheckBox PowerCheckBox;
    }
}
