/*
 * Loads the game client's current options into the dialog's controls and writes them back through
 * ClientOptions when Save is pressed. The constructor reads each option by key with a default, so
 * a missing value still gives usable controls. Volumes are stored as fractions and shown as slider
 * positions from 0 to 100, and Save converts them back. Setting DialogResult to true closes the
 * modal dialog and reports success to the caller, while a failed save leaves it open.
 */
using FensaVio.Patcher.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;

namespace FensaVio.Launcher;

public partial class SettingsWindow : Window
{
    public UserLauncherSettings Settings { get; private set; }

    public SettingsWindow(UserLauncherSettings settings, LauncherConfiguration configuration)
    {
        InitializeComponent();
        Settings = settings;
        ResolutionBox.ItemsSource = ClientOptions.Resolutions;
        string resolution = ClientOptions.Read(settings.GameDirectory, "resolution", "1280 720");
        ResolutionBox.SelectedItem = resolution;
        // A stored resolution that is not in ClientOptions.Resolutions leaves nothing selected, so
        // the default entry is selected instead.
        if (ResolutionBox.SelectedIndex < 0) ResolutionBox.SelectedItem = "1280 720";
        FullscreenChoice.IsChecked = ClientOptions.Read(settings.GameDirectory, "fullscreen", "0") == "1";
        WindowedChoice.IsChecked = !FullscreenChoice.IsChecked.GetValueOrDefault();
        string[] sound = ClientOptions.Read(settings.GameDirectory, "Sound", "1 1.0 1.0")
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        double fx = 1, music = 1;
        // With fewer than three tokens, both volumes stay at 1. A token that fails to parse sets
        // its value to 0, which mutes it.
        if (sound.Length >= 3)
        {
            double.TryParse(sound[1], NumberStyles.Float, CultureInfo.InvariantCulture, out fx);
            double.TryParse(sound[2], NumberStyles.Float, CultureInfo.InvariantCulture, out music);
        }
        // Converts the fraction to a clamped slider position: 0.5 gives 50 and 1.5 gives 100. NaN
        // is checked first because Math.Min would pass it through.
        EffectsSlider.Value = double.IsNaN(fx) ? 100 : Math.Max(0, Math.Min(100, fx * 100));
        MusicSlider.Value = double.IsNaN(music) ? 100 : Math.Max(0, Math.Min(100, music * 100));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first gives explorer an existing path, and the quotes keep a
            // path with spaces as one argument.
            Directory.CreateDirectory(UserDataPaths.JalnoMex);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{UserDataPaths.JalnoMex}\"") { UseShellExecute = true });
        }
        catch
        {
            MessageBox.Show("The logs folder could not be opened. Try again from File Explorer.", "JalnoMex");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClientOptions.Save(Settings.GameDirectory, (string)ResolutionBox.SelectedItem,
                FullscreenChoice.IsChecked.GetValueOrDefault(), EffectsSlider.Value / 100,
                MusicSlider.Value / 100);
            DialogResult = true;
        }
        catch
        {
            MessageBox.Show("Options could not be saved. Close the game and check that this folder is writable.", "JalnoMex");
        }
    }
}
