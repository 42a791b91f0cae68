/*
 * Returns the icon Windows associates with a program file as a frozen WPF image, caching one
 * answer per path. A missing file or any listed extraction failure gives null, and that null is
 * cached too, so the path isn't tried again.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Miravex.PcCare.App.Services;

/// <summary>An application's own icon, as a WPF image; null when it can't be read.</summary>
public static class FileIcons
{
    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);   // the same program is asked for often

    public static ImageSource? For(string programPath) => string.IsNullOrWhiteSpace(programPath)
        ? null
        : Cache.GetOrAdd(programPath, path =>
        {
            try
            {
                if (!File.Exists(path)) return null;
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon is null) return null;
                var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // A frozen image can be used from threads other than the one that created it.
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or COMException)
            {
                return null;
            }
        });
}
