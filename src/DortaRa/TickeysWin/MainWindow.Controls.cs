using Avalonia.Controls;

namespace DortaRa.TickeysWin
{
    partial class MainWindow
    {
        /// <summary>
        /// Assigned in InitializeComponent; null before it runs or when the named control is
        /// missing.
        /// </summary>
        internal ContextMenu TrayContextMenu;
        internal MenuItem SettingsMenuItem;
        internal ToggleSwitch PitchSwitch;
        internal MenuItem AboutMenuItem;
        internal MenuItem SchemeMenuItem;
        internal MenuItem SearchMenuItem;
        internal Slider VolumeSlider;
        internal MenuItem NavigationMenuItem;
        internal MenuItem CheckBoxMenuItem;
        internal TextBlock StatusText;
        internal CheckBox PinnedCheckBox;
    }
}
