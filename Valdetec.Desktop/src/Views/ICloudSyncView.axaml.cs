/*
 * Avalonia user control for the iCloud Sync page; its constructor only loads the layout from
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Layout;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>
/// iCloud Sync page.
/// </summary>
public sealed partial class ICloudSyncView : UserControl
{
    public ICloudSyncView()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
