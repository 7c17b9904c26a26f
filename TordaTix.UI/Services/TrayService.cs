using Avalonia.Controls;
using Avalonia.Platform;
using TordaTix.Abstractions.Contracts;

namespace TordaTix.UI.Services;

/// <summary>
/// The tray icon over Avalonia's TrayIcon: clicking it or "Open" shows the window, "Exit" ends the
/// program. Where the desktop has no tray, the icon simply does not appear.
/// </summary>
public sealed class TrayService : ITrayService
{
    private TrayIcon? _trayIcon;

    public void Initialize(Action showMainWindow, Action exitApplication)
    {
        var openItem = new NativeMenuItem("Open");
        openItem.Click += (_, _) => showMainWindow();
        var exitItem = new NativeMenuItem("Exit");
        exitItem.Click += (_, _) => exitApplication();

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TordaTix.UI/Assets/tray.png"))),
            ToolTipText = "TordaTix",
            Menu = new NativeMenu { Items = { openItem, exitItem } }
        };
        _trayIcon.Clicked += (_, _) => showMainWindow();
    }

    public void Dispose()
    {
        _trayIcon?.Dispose();
        _trayIcon = null;
    }
}
