using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using DortaRa.StdEx;

namespace App2
{
    /// <summary>
    /// Where the program runs from, in which language, and which version it is.
    /// </summary>
    static class AppEnvironment
    {
        const string DefaultCultureName = "en";

        public static string GetBaseDirectory() => AppContext.BaseDirectory;

        /// <summary>
        /// The file prefix + culture name + suffix in folder, or the default culture's when the
        /// current culture has none.
        /// </summary>
        public static string ResolveResourcePath(string prefix, string suffix, string folder)
        {
            var path = Path.Combine(GetBaseDirectory(), folder, prefix + GetCurrentCultureName() + suffix);
            return File.Exists(path) ? path : Path.Combine(GetBaseDirectory(), folder, prefix + DefaultCultureName + suffix);
        }

        public static string GetCurrentCultureName()
        {
            var name = CultureInfo.CurrentUICulture.Name;
            return name.Length == 0 ? DefaultCultureName : name;
        }

        /// <summary>
        /// This process's executable path, as the foreground watcher reads other processes'.
        /// </summary>
        public static string GetCurrentProcessKey() => Environment.ProcessPath;

        public static SmallStack<int> GetAppVersion()
        {
            var v = Assembly.GetEntryAssembly().GetName().Version;
            return new SmallStack<int>(new[] { v.Major, v.Minor, v.Build });
        }
    }
}
