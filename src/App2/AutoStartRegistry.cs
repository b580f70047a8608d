using System;
using System.IO;
using System.Threading.Tasks;
using DortaRa.WGApp;
using Strings;

using NLog;

namespace App2;

static class AutoStartRegistry
{
    private static Logger log = LogManager.GetCurrentClassLogger();
    
    // Where the system has no Startup folder (Linux), the XDG autostart folder stands in for it.
    static readonly String startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup) is { Length: > 0 } dir ? dir
        : Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "autostart")).FullName;

    static String lnk(String name) => startupDir + StringTable.GetString13() + name + StringTable.GetString14();
    
    public static async Task RecreateShortcutAsync(String name, String path)
    {
        // Deletion runs first and logs its own errors, so a failed delete never stops the new
        // shortcut being created.
        await DeleteFileAsync(name); await CreateShortcutAsync(lnk(name), path);
    }
    
    public static Task DeleteFileAsync(String name)
    {
        return Task.Run(() => {
            try
            {
                // File.Delete does not throw when the shortcut is absent, so a first run logs
                // nothing.
                File.Delete(lnk(name));
            }
            catch (Exception e)
            {
                log.Error<Exception>(StringTable.GetString158(), e);
            }
        });
    }
    
    public static Boolean StartupFileExists(String name, String path)
    {
        return File.Exists(lnk(name));
    }
    
    /// <summary>
    /// Takes a full shortcut file path, not a name; callers build it with lnk.
    /// </summary>
    public static Task CreateShortcutAsync(String path, String target)
    {
        log.Info(StringTable.GetString15(), path, target);
        return Task.Run(() => {
            try
            {
                var link = ShellLink.New();
                link.SetPath(target);
                ShellLink.Save(link, path, false);
            }
            catch (Exception e)
            {
                log.Error(e);
            }

        });
    }
}
