/*
 * Puts an icon in the notification area with a menu whose Open, Settings and Exit items call the
 * three callbacks passed in, and a left click on the icon also calls open. The icon comes from the
 * running executable, falling back to the stock application icon. Dispose hides the icon, then
 * releases it and the menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravex.PcCare.App.Services;

/// <summary>Just the tray icon, nothing else - the notification area is where the application is seated,
/// everything else lives in the window.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu;

    public TrayIcon(string productName, Action open, Action settings, Action exit)
    {
        menu = new ContextMenuStrip();
        var openItem = new ToolStripMenuItem("Open " + productName);
        // Bold marks Open as the item a left click also performs.
        openItem.Font = new Font(Control.DefaultFont, FontStyle.Bold);
        openItem.Click += (_, _) => open();
        var settingsItem = new ToolStripMenuItem("Settings");
        settingsItem.Click += (_, _) => settings();
        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => exit();
        menu.Items.AddRange([openItem, settingsItem, new ToolStripSeparator(), exitItem]);

        // Visible is set here, so the icon shows as soon as the constructor returns.
        icon = new NotifyIcon { Text = productName, Icon = LoadIcon(), ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (_, e) =>
        {
            // Right clicks are left to ContextMenuStrip, which shows the menu.
            if (e.Button == MouseButtons.Left)
            {
                open();
            }
        };
    }

    private static Icon LoadIcon()
    {
        try
        {
            // The manifest-embedded icon, so the tray matches the taskbar without a separate asset.
            if (Environment.ProcessPath is { } path && Icon.ExtractAssociatedIcon(path) is { } embedded)
            {
                return embedded;
            }
        }
        catch (Exception e) when (e is ArgumentException or System.IO.IOException)
        {
        }

        // Reached when the process path is unknown, extraction returns null, or it throws
        // ArgumentException or IOException.
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon is taken out of the notification area.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
    }
}
