/*
 * Code-behind for a profile panel whose click handler raises CloseRequested so subscribers can
 * close it; nothing happens without subscribers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace PelnoTia;

public partial class ProfileView : UserControl
{
    public event EventHandler CloseRequested;

    public ProfileView()
    {
        InitializeComponent();
    }

    private void CloseProfile_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
