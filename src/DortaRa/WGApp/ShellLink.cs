using System;
using System.IO;
using System.Text;

namespace DortaRa.WGApp
{
    /// <summary>
    /// A shortcut to a file, saved in the Shell Link (.lnk) binary file format: a header, then
    /// the link info holding the target's local path.
    /// </summary>
    public class ShellLink
    {
        const uint HasLinkInfo = 0x02, IsUnicode = 0x80;
        const uint VolumeIDAndLocalBasePath = 0x01, DriveFixed = 3, ShowNormal = 1;
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        string target;

        public static ShellLink New() => new ShellLink();

        public void SetPath(string target) => this.target = target;

        /// <summary>
        /// Writes the link to path. remember is the shell's "make path the link's current file",
        /// which a link kept only as a file has no use for.
        /// </summary>
        public static void Save(ShellLink link, string path, bool remember)
        {
            var basePath = Encoding.UTF8.GetBytes(link.target + "\0");
            const int infoHeaderSize = 0x1C, volumeIdSize = 0x11;
            var infoSize = infoHeaderSize + volumeIdSize + basePath.Length + 1;

            using var w = new BinaryWriter(File.Create(path));
            w.Write(0x4C);
            w.Write(LinkClsid.ToByteArray());
            w.Write(HasLinkInfo | IsUnicode);
            w.Write(0u);            // file attributes
            w.Write(new byte[24]);  // creation, access and write times
            w.Write(0u);            // file size
            w.Write(0);             // icon index
            w.Write(ShowNormal);
            w.Write(new byte[12]);  // hot key and reserved

            w.Write(infoSize);
            w.Write(infoHeaderSize);
            w.Write(VolumeIDAndLocalBasePath);
            w.Write(infoHeaderSize);                                 // volume id offset
            w.Write(infoHeaderSize + volumeIdSize);                  // local base path offset
            w.Write(0);                                              // no network link
            w.Write(infoHeaderSize + volumeIdSize + basePath.Length); // common path suffix offset
            w.Write(volumeIdSize);
            w.Write(DriveFixed);
            w.Write(0u);            // drive serial number
            w.Write(0x10);          // volume label offset: an empty label
            w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);       // empty common path suffix

            w.Write(0);             // terminal extra-data block
        }
    }
}
