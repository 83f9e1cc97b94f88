/*
 * Lets the user edit launcher settings. The constructor loads AppSettings into the controls and
 * sizes the RAM slider from installed memory. Saving copies the control values back into that same
 * settings object, persists it and raises CloseRequested. Closing raises the event without saving,
 * while resetting writes defaults to disk at once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace PelnoTia;

public partial class SettingsView : UserControl
{
    private AppSettings _settings;
    /// <summary>
    /// Raised by both close and save; the host decides how to dismiss the view.
    /// </summary>
    public event EventHandler? CloseRequested;
    public SettingsView()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        GameDirTextBox.Text = _settings.GetLauncherFolderOrDefault();
        VersionText.Text = "Версия лаунчера: " + Config.CurrentVersion;
        ulong totalMemory;
        if (OperatingSystem.IsWindows())
        {
            // Any failure during the WMI query falls back to 4096 MB, as non-Windows systems do.
            try
            {
                totalMemory = 0;
                // Adds up each memory module's Capacity in bytes.
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
                foreach (System.Management.ManagementObject module in searcher.Get())
                {
                    totalMemory += (ulong)module["Capacity"];
                }
                // Bytes to MiB: two 4 GiB modules give 8589934592 / 1048576 = 8192.
                totalMemory /= 1024 * 1024;
            }
            catch { totalMemory = 4096; }
        }
        else
        {
            totalMemory = 4096;
        }

        // Caps the slider at 16384 MB even when more memory is installed.
        RamSlider.Maximum = Math.Min((int)totalMemory, 16384);
        RamSlider.Value = Math.Min(_settings.RamMb, (int)totalMemory);
        RamSlider.Value = _settings.RamMb;
        FullScreen.IsChecked = _settings.Fullscreen;
        AutoJoin.IsChecked = _settings.AutoConnect;
    }
    private void CloseSettings_Click(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    private void SaveSettings_Click(object? sender, RoutedEventArgs e)
    {
        // A null text box stays null here rather than becoming an empty string.
        _settings.LauncherFolder = GameDirTextBox.Text?.Trim();
        _settings.RamMb = (int)RamSlider.Value;
        _settings.Fullscreen = FullScreen.IsChecked ?? false;
        _settings.AutoConnect = AutoJoin.IsChecked ?? false;
        _settings.Save();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Resets only RAM, fullscreen and auto-connect, keeping the folder, and saves immediately
    /// without waiting for Save.
    /// </summary>
    private async void ClearSettings_Click(object? sender, RoutedEventArgs e)
    {
        _settings.RamMb = 4096;
        _settings.Fullscreen = false;
        _settings.AutoConnect = false;
        _settings.Save();
        RamSlider.Value = _settings.RamMb;
        FullScreen.IsChecked = _settings.Fullscreen;
        AutoJoin.IsChecked = _settings.AutoConnect;
    }
    private async void ChooseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folderDialog = new Avalonia.Controls.OpenFolderDialog
        {
            Title = "Выберите папку"
        };
        // The dialog needs an owning Window; without one nothing opens.
        if (VisualRoot is Window parentWindow)
        {
            string result = await folderDialog.ShowAsync(parentWindow);
            // A null or empty result, as when the dialog is cancelled, leaves the path unchanged.
            if (!string.IsNullOrEmpty(result))
            {
                GameDirTextBox.Text = result;
            }
        }
    }
}
