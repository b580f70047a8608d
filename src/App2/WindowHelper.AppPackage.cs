using NLog;
using PInvoke;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Strings;
using static PInvoke.Kernel32Ex;

namespace App2
{
    static partial class WindowHelper
    {
        public sealed partial class AppPackage
        {
            private const int PackageFilterAllLoaded = 0;
            private const int PackageFilterHead = 16;

            /// <summary>
            /// Returns an HRESULT, with 0 meaning success.
            /// </summary>
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
            public static extern int SHLoadIndirectString(string pszSource, [Out] StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
            public static extern int SHCreateStreamOnFileEx(string fileName, int grfMode, int attributes, bool create,
                IntPtr reserved, out System.Runtime.InteropServices.ComTypes.IStream stream);

            static Logger log = LogManager.GetCurrentClassLogger();

            /// <summary>
            /// Stays null when the manifest stream could not be opened.
            /// </summary>
            private IAppxManifestProperties manifestProperties;

            private List<PackageManifestEntry> manifestEntries = new List<PackageManifestEntry>();

            /// <summary>
            /// Instances are built only by EnumeratePackages.
            /// </summary>
            private AppPackage()
            {
            }

            public string FullName { get; private set; }
            public string Path { get; private set; }
            public string Publisher { get; private set; }
            public string PublisherId { get; private set; }
            public string ResourceId { get; private set; }
            public string FamilyName { get; private set; }
            public string Title { get; private set; }
            public string DisplayName { get; private set; }
            public string Description { get; private set; }
            public string LogoPath { get; private set; }
            public string Icon { get; private set; }
            public bool IsFramework { get; private set; }
            public Version Version { get; private set; }
            public Kernel32Ex.AppxPkgArch Architecture { get; private set; }
            public IReadOnlyList<PackageManifestEntry> ManifestEntries => manifestEntries;

            #region impl alternative installation paths
            // enumerates the packages found under this full name, except this one
            public IEnumerable<AppPackage> FindOtherVersions => EnumeratePackages(FullName, PackageFilterAllLoaded).Where(DiffersFrom);

            /// <summary>
            /// p is relative to the package Path. Among sibling files that share p's base name and
            /// extension and carry a number after the configured separator, returns the one with
            /// the highest number. Numbers compare numerically: 2, 7 and 10 give 10. Returns null
            /// when no suffix parses.
            /// </summary>
            public string GetLatestNumberedFile(string p)
            {
                if (p == null)
                    throw new ArgumentNullException(StringTable.GetString171());

                var indices = new List<int>();
                var pf = System.IO.Path.GetFileNameWithoutExtension(p);
                var ext = System.IO.Path.GetExtension(p);

                // Throws when the folder does not exist.
                foreach (var path in System.IO.Directory.EnumerateFiles(
                    System.IO.Path.Combine(Path, System.IO.Path.GetDirectoryName(p)), pf + StringTable.GetString172() + ext
                ))
                {
                    var fn = System.IO.Path.GetFileNameWithoutExtension(path);

                    var i = fn.LastIndexOf(StringTable.GetString173()) + StringTable.GetString173().Length;
                    int num;
                    // Suffixes that are not integers are skipped.
                    if (int.TryParse(fn.Substring(i), out num))
                        indices.Add(num);
                }
                if (indices.Count == 0)
                    return null;

                indices.Sort();

                return System.IO.Path.Combine(Path, System.IO.Path.GetDirectoryName(p), pf + StringTable.GetString173() + indices.Last().ToString() + ext);
            }


            public override string ToString()
            {
                return FullName;
            }
            #endregion

            // gets the current application process's packageinfo
            public static AppPackage FromProcess(Process proc)
            {
                // A null argument means the current process.
                if (proc == null)
                    proc = Process.GetCurrentProcess();

                // Any failure returns null instead of throwing.
                try
                {
                    return FromProcessHandle(proc.Handle);
                }
                catch
                {
                    return null; // win7, i.e. PackageFullName API not supported
                }
            }
            // gets the application's packageinfo
            public static AppPackage FromProcessId(int pid)
            {
                // A failed open gives zero, which FromProcessHandle turns into null. The handle is
                // closed either way.
                var p = Kernel32Ex.OpenProcess(0x1000, false, pid);
                try
                {
                    return FromProcessHandle(p);
                }
                finally
                {
                    if (p != IntPtr.Zero)
                        Kernel32.CloseHandle(p);
                }
            }

            public static AppPackage FromProcessHandle(IntPtr p)
            {
                if (p == IntPtr.Zero) return null;

                var len = 0;

                // This first call only measures. len receives the needed size including the
                // terminator, and stays 0 for a process without package identity.
                GetPackageFullName(p, ref len, null);
                if (len == 0) // package not found, not a metro app
                    return null;

                var buf = new StringBuilder(len);
                // A failing second call passes null, which FromFullName turns into null.
                return FromFullName(GetPackageFullName(p, ref len, buf) == 0 ? buf.ToString() : null);
            }

            // returns a metro's package info by its package full name.
            // IMPORTANT: a process may own multiple packages with the same name but different version.
            public static AppPackage FromFullName(string pkgFullName)
            {
                // Null or empty names return null without opening anything.
                if (string.IsNullOrEmpty(pkgFullName))
                    return null;

                try
                {
                    // FirstOrDefault disposes the iterator after the first item, which runs the
                    // finally in EnumeratePackages and frees its buffer and handle.
                    return EnumeratePackages(pkgFullName, PackageFilterHead).FirstOrDefault();
                }
                catch (Exception e)
                {
                    // Errors are logged and mapped to null, so callers never see the exception.
                    log.Error<Exception>(StringTable.GetString174(), e);
                    return null;
                }
            }

            /// <summary>
            /// Returns null when the manifest was not loaded.
            /// </summary>
            public string GetPropertyValue(string relPath)
            {
                if (relPath == null)
                    throw new ArgumentNullException(StringTable.GetString175());

                return GetStoreString(manifestProperties, relPath);
            }

            public bool HasPropertyValue(string ms_resPath)
            {
                if (ms_resPath == null)
                    throw new ArgumentNullException(StringTable.GetString175());
                // Returns the found flag of the lookup.
                return GetStoreBool(manifestProperties, ms_resPath);
            }

            public string GetResourceString(string msRes)
            {
                return ResolveResourceString(FullName, msRes);
            }

            #region  impl findpackage by filter
            // wraps over OpenPackageInfoByFullName and GetPackageInfo
            static IEnumerable<AppPackage> EnumeratePackages(string pkgName, int flags)
            {
                // Lazy iterator: nothing runs until enumeration starts. The native buffer and
                // package-info handle are released only when enumeration ends or the enumerator is
                // disposed.
                IntPtr hPackageInfoReference;
                OpenPackageInfoByFullName(pkgName, 0, out hPackageInfoReference);

                // A zero handle means the name was not found, and nothing is yielded.
                if (hPackageInfoReference == IntPtr.Zero)
                    yield break;

                IntPtr packageInfo = IntPtr.Zero;
                IAppxFactory factory = null;
                try
                {
                    var bufSize = 0;
                    int count;

                    // Sizing call with no buffer. Only bufSize is used from it.
                    GetPackageInfo(hPackageInfoReference, flags, ref bufSize, IntPtr.Zero, out count);

                    if (bufSize <= 0)
                        yield break;

                    factory = (IAppxFactory)new AppxFactory();
                    packageInfo = Marshal.AllocHGlobal(bufSize);
                    GetPackageInfo(hPackageInfoReference, flags, ref bufSize, packageInfo, out count);

                    for (var index = 0; index < count; index++)
                    {
                        // Entries lie back to back, so entry n starts at n times the struct size.
                        var data = (PACKAGE_INFO)Marshal.PtrToStructure(
                            packageInfo + index * Marshal.SizeOf(typeof(PACKAGE_INFO)), typeof(PACKAGE_INFO));

                        var package = new AppPackage(); // is just property bag

                        // The strings are copied now because they point into packageInfo, which is
                        // freed in finally.
                        package.FamilyName = Marshal.PtrToStringUni(data.packageFamilyName);
                        package.FullName = Marshal.PtrToStringUni(data.packageFullName);
                        package.Path = Marshal.PtrToStringUni(data.path);
                        package.Publisher = Marshal.PtrToStringUni(data.packageId.publisher);
                        package.PublisherId = Marshal.PtrToStringUni(data.packageId.publisherId);
                        package.ResourceId = Marshal.PtrToStringUni(data.packageId.resourceId);
                        package.Architecture = data.packageId.processorArchitecture;
                        package.Version = new System.Version(
                            data.packageId.VersionMajor,
                            data.packageId.VersionMinor,
                            data.packageId.VersionBuild,
                            data.packageId.VersionRevision);

                        // The HRESULT is ignored. A missing or unreadable manifest leaves stream
                        // null, and the package is still yielded with null manifest fields and no
                        // entries.
                        SHCreateStreamOnFileEx(System.IO.Path.Combine(package.Path, StringTable.GetString234()), 0x00000040 /* STGM_READ | STGM_SHARE_DENY_NONE */, 0, false/*fail if not exists*/, IntPtr.Zero, out System.Runtime.InteropServices.ComTypes.IStream stream);
                        if (stream != null)
                        {
                            var manifestReader = factory.CreateManifestReader(stream);
                            // The property store is kept for later lookups after the stream is
                            // released below.
                            package.manifestProperties = manifestReader.GetProperties();

                            package.LogoPath = package.GetPropertyValue(StringTable.GetString235());
                            package.Icon = package.GetPropertyValue(StringTable.GetString151());
                            package.DisplayName = package.GetPropertyValue(StringTable.GetString236());
                            package.Description = package.GetPropertyValue(StringTable.GetString237());
                            package.IsFramework = package.HasPropertyValue(StringTable.GetString238());
                            var applications = manifestReader.GetApplications();
                            while (applications.GetHasCurrent())
                            {
                                var application = applications.GetCurrent();
                                // Each entry keeps its values object so GetManifestValue can read
                                // other names later.
                                var entry = new PackageManifestEntry(application);

                                entry.DisplayName = ReadValue(application, StringTable.GetString235());
                                entry.Description = ReadValue(application, StringTable.GetString151());
                                entry.Icon = ReadValue(application, StringTable.GetString239());
                                entry.Culture = ReadValue(application, StringTable.GetString240());
                                entry.Language = ReadValue(application, StringTable.GetString241());
                                entry.ExecutableName = ReadValue(application, StringTable.GetString236());
                                entry.Location = ReadValue(application, StringTable.GetString242());
                                entry.Capabilities = ReadValue(application, StringTable.GetString243());
                                entry.Dependencies = ReadValue(application, StringTable.GetString244());
                                entry.Tiles = ReadValue(application, StringTable.GetString245());
                                entry.Protocols = ReadValue(application, StringTable.GetString246());
                                entry.FileTypes = ReadValue(application, StringTable.GetString247());
                                entry.Extensions = ReadValue(application, StringTable.GetString248());
                                entry.Services = ReadValue(application, StringTable.GetString249());
                                entry.Fonts = ReadValue(application, StringTable.GetString250());
                                entry.Colors = ReadValue(application, StringTable.GetString251());
                                entry.Themes = ReadValue(application, StringTable.GetString252());
                                entry.Settings = ReadValue(application, StringTable.GetString253());

                                package.manifestEntries.Add(entry);
                                applications.MoveNext();
                            }
                            Marshal.ReleaseComObject(stream);
                        }

                        // The consumer runs here while packageInfo and the handle are still open.
                        yield return package;
                    }
                }
                finally
                {
                    if (factory != null)
                        Marshal.ReleaseComObject(factory);
                    if (packageInfo != IntPtr.Zero)
                        Marshal.FreeHGlobal(packageInfo);

                    ClosePackageInfo(hPackageInfoReference);
                }
            }
            #endregion

            /// <summary>
            /// Only resources that start with the configured prefix are resolved. Blank or other
            /// strings return null rather than passing through.
            /// </summary>
            public static string ResolveResourceString(string packageFullName, string resource)
            {
                if (packageFullName == null)
                    throw new ArgumentNullException(StringTable.GetString176());

                if (string.IsNullOrWhiteSpace(resource))
                    return null;

                if (!resource.StartsWith(StringTable.GetString177()))
                    return null;

                var name = resource.Substring(StringTable.GetString177().Length);
                string uri;
                if (name.StartsWith(StringTable.GetString178()))
                    uri = StringTable.GetString179() + name;
                else
                    uri = StringTable.GetString180() + name;

                var source = string.Format(StringTable.GetString181(), packageFullName, uri);
                var buf = new StringBuilder(1024);
                // Any failing HRESULT returns null.
                if (SHLoadIndirectString(source, buf, buf.Capacity, IntPtr.Zero) != 0)
                    return null;

                return buf.ToString();
            }

            private static string GetStoreString(IAppxManifestProperties store, string name)
            {
                if (store == null)
                    return null;

                string value;
                // The HRESULT is discarded, and only the out value is returned.
                store.GetStringValue(name, out value);
                return value;
            }

            private static bool GetStoreBool(IAppxManifestProperties store, string name)
            {
                if (store == null)
                    return false;

                bool value;
                // Returns the out flag. The HRESULT is discarded.
                store.GetBoolValue(name, out value);
                return value;
            }

            internal static string ReadValue(IAppxManifestApplication values, string name)
            {
                string value;
                values.GetStringValue(name, out value);
                return value;
            }

            private bool DiffersFrom(AppPackage other)
            {
                // Ordinal comparison of full names, which include the version, so other versions
                // of the same package differ.
                return other.FullName != FullName;
            }

            #region com

            /// <summary>
            /// Member order fixes the vtable layout. The reserved members only hold the places of
            /// methods not used here, so reordering or removing any of them would call the wrong
            /// method.
            /// </summary>
            [ComImport]
            [Guid("4E1BD148-55A0-4480-A3D1-15544710637C")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IAppxManifestReader
            {
                void ReservedSlot1();
                IAppxManifestProperties GetProperties();
                void ReservedSlot2();
                void ReservedSlot2b();
                void ReservedSlot2c();
                void ReservedSlot2d();
                void ReservedSlot2e();
                IAppxManifestApplicationsEnumerator GetApplications();
            }

            [ComImport]
            [Guid("5DA89BF4-3773-46BE-B650-7E744863B7E8")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            internal interface IAppxManifestApplication
            {
                /// <summary>
                /// PreserveSig returns the HRESULT as an int instead of throwing.
                /// </summary>
                [PreserveSig]
                int GetStringValue([MarshalAs(UnmanagedType.LPWStr)] string resourceUri, [MarshalAs(UnmanagedType.LPWStr)] out string resourceValue);
            }

            /// <summary>
            /// The two reserved slots keep CreateManifestReader at its vtable position.
            /// </summary>
            [ComImport]
            [Guid("BEB94909-E451-438B-B5A7-D79E767B75D8")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IAppxFactory
            {
                void ReservedSlot3();
                void ReservedSlot3b();
                IAppxManifestReader CreateManifestReader(System.Runtime.InteropServices.ComTypes.IStream s);
            }

            [ComImport]
            [Guid("9EB8A55A-F04B-4D0D-808D-686185D4847A")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IAppxManifestApplicationsEnumerator
            {
                /// <summary>
                /// Without PreserveSig, a failing HRESULT from these methods throws a COMException.
                /// </summary>
                IAppxManifestApplication GetCurrent();
                bool GetHasCurrent();
                bool MoveNext();
            }

            [ComImport]
            [Guid("03FAF64D-F26F-4B2C-AAF7-8FE7789B8BCA")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IAppxManifestProperties
            {
                [PreserveSig]
                int GetBoolValue(
                    [MarshalAs(UnmanagedType.LPWStr)] string uri,
                    out bool isFound);
                [PreserveSig]
                int GetStringValue(
                    [MarshalAs(UnmanagedType.LPWStr)] string uri,
                    [MarshalAs(UnmanagedType.LPWStr)] out string resourceValue);
            }
            #endregion
        }

        /// <summary>
        /// Properties are filled once during enumeration. The COM values object is kept for later
        /// GetManifestValue calls.
        /// </summary>
        public sealed class PackageManifestEntry
        {
            private AppPackage.IAppxManifestApplication values;

            internal PackageManifestEntry(AppPackage.IAppxManifestApplication application)
            {
                values = application;
            }

            public string GetManifestValue(string name)
            {
                if (name == null)
                    throw new ArgumentNullException(StringTable.GetString175());

                return AppPackage.ReadValue(values, name);
            }

            public string DisplayName { get; internal set; }
            public string Description { get; internal set; }
            public string Icon { get; internal set; }
            public string Culture { get; internal set; }
            public string Language { get; internal set; }
            public string ExecutableName { get; internal set; }
            public string Location { get; internal set; }
            public string Capabilities { get; internal set; }
            public string Dependencies { get; internal set; }
            public string Tiles { get; internal set; }
            public string Protocols { get; internal set; }
            public string FileTypes { get; internal set; }
            public string Extensions { get; internal set; }
            public string Services { get; internal set; }
            public string Fonts { get; internal set; }
            public string Colors { get; internal set; }
            public string Themes { get; internal set; }
            public string Settings { get; internal set; }
        }
    }
}
