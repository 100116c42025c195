/*
 * Turns one local folder into FtpItem entries, the same shape remote listings use. Only files
 * carry a size, and a ".." entry leads to the parent folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradaNo.Models;

namespace DradaNo.Services
{
    public static class LocalFileService
    {
        /// <summary>Folders first, then files, each by name; a parent entry leads unless path is a root.</summary>
        public static List<FtpItem> List(string path)
        {
            var directory = new DirectoryInfo(path);
            // OrderBy here uses the default culture-aware string comparison, unlike the ordinal,
            // case-insensitive sort of remote listings.
            var items = directory.EnumerateDirectories()
                .Select(d => new FtpItem { Name = d.Name, FullPath = d.FullName, IsDirectory = true, Modified = d.LastWriteTime })
                .OrderBy(i => i.Name)
                .Concat(directory.EnumerateFiles()
                    .Select(f => new FtpItem { Name = f.Name, FullPath = f.FullName, Size = f.Length, Modified = f.LastWriteTime })
                    .OrderBy(i => i.Name))
                .ToList();
            // DirectoryInfo.Parent is null only at a root, so there the list starts with the first
            // folder instead of "..".
            if (directory.Parent != null)
                items.Insert(0, new FtpItem { Name = "..", FullPath = directory.Parent.FullName, IsDirectory = true, IsParentDirectory = true });
            return items;
        }
    }
}
