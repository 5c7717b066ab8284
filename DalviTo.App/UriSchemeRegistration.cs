/*
 * Writes, checks and removes the per-user registry key that makes Windows launch this app with a
 * callback URI. The key points at a launcher path that stays valid across updates.
 */
using System.IO;
using DalviTo.Core;
using Microsoft.Win32;

namespace DalviTo.App;

/// <summary>Registers the callback URI scheme handler for the current user (HKCU, no elevation).</summary>
public static class UriSchemeRegistration
{
    static string KeyPath => @"Software\Classes\" + BackendConfiguration.CallbackScheme;

    /// <summary>
    /// The launcher path, minus the version directory velopack places the running executable in:
    /// <c>current/</c> is recreated on every update, so the callback must keep reaching the <i>new</i>
    /// version.
    /// </summary>
    public static string LauncherPath
    {
        get
        {
            var path = Environment.ProcessPath ?? throw new InvalidOperationException("Process path unavailable.");
            var directory = Path.GetDirectoryName(path)!;
            if (string.Equals(Path.GetFileName(directory), "current", StringComparison.OrdinalIgnoreCase))
            {
                // For example, a process at ...\current\app.exe resolves to ...\app.exe one folder
                // up, and that path is used only if the file exists.
                var stable = Path.Combine(Path.GetDirectoryName(directory)!, Path.GetFileName(path));
                if (File.Exists(stable)) return stable;
            }
            return path;
        }
    }

    public static void Register()
    {
        try
        {
            var exe = LauncherPath;
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)!;
            // An empty URL Protocol value together with a URL: description marks the key as a URL
            // scheme handler.
            key.SetValue("", "URL:DalviTo");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
            // The quoted %1 passes the full callback URI to the launcher as its first argument.
            using (var command = key.CreateSubKey(@"shell\open\command")!) command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception) { }
    }

    public static void Unregister()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); } catch (Exception) { }
    }

    public static bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command");
        // Matches only the launcher's file name within the command, ignoring case, so a
        // registration in another folder with the same file name also counts.
        return key?.GetValue("") is string command && command.Contains(Path.GetFileName(LauncherPath), StringComparison.OrdinalIgnoreCase);
    }
}
