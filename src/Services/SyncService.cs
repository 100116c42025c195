/*
 * Compares a source and a target folder tree and turns the difference into TransferJob entries.
 * Each tree is indexed as a map of relative paths to file sizes plus a set of folders. Both
 * planners create the target folders that are missing, then keep every source file or, for sync,
 * only those the target lacks or holds at another size. Folders are created during planning, so
 * the tree exists before any job runs; the jobs are only returned, not started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Plans folder transfers and sync: creates the folders missing on the target and returns the
    /// file jobs for the queue.
    /// </summary>
    public static class SyncService
    {
        /// <summary>
        /// Paths are relative to the indexed root, use '/' separators and compare case-sensitively;
        /// Files maps each to its size in bytes.
        /// </summary>
        public sealed class SyncIndex
        {
            public Dictionary<string, long> Files { get; } = new(StringComparer.Ordinal);
            public HashSet<string> Dirs { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Local folder up to the remote folder. onlyChanged (sync) skips files the target has at the
        /// same size; otherwise every file goes.
        /// </summary>
        public static async Task<List<TransferJob>> PlanUploadAsync(RemoteClient client, string localDir, string remoteDir, bool onlyChanged, CancellationToken ct = default)
        {
            var source = IndexLocal(localDir);
            var target = await IndexRemoteAsync(client, remoteDir, ct);
            // Shortest paths go first, so "a" is created before "a/b". The root "" maps to
            // remoteDir and is created only when the remote folder was missing.
            foreach (var dir in source.Dirs.Except(target.Dirs).OrderBy(d => d.Length))
                await client.CreateFolderAsync(dir.Length == 0 ? remoteDir : RemoteClient.Combine(remoteDir, dir));
            return Jobs(source, target, onlyChanged, TransferDirection.Upload, localDir, remoteDir);
        }

        public static async Task<List<TransferJob>> PlanDownloadAsync(RemoteClient client, string remoteDir, string localDir, bool onlyChanged, CancellationToken ct = default)
        {
            var source = await IndexRemoteAsync(client, remoteDir, ct);
            var target = IndexLocal(localDir);
            // Directory.CreateDirectory also makes missing parents and accepts existing folders,
            // so no ordering is needed here.
            foreach (var dir in source.Dirs.Except(target.Dirs))
                Directory.CreateDirectory(LocalPath(localDir, dir));
            return Jobs(source, target, onlyChanged, TransferDirection.Download, localDir, remoteDir);
        }

        /// <summary>
        /// A file is kept unless onlyChanged is set and the target holds the same path at the same
        /// size. For example, a.txt of 10 bytes on both sides is skipped, while 10 against 12 is
        /// queued. Timestamps are not compared.
        /// </summary>
        private static List<TransferJob> Jobs(SyncIndex source, SyncIndex target, bool onlyChanged, TransferDirection direction, string localDir, string remoteDir) =>
            source.Files
                .Where(f => !onlyChanged || !target.Files.TryGetValue(f.Key, out var size) || size != f.Value)
                .Select(f => new TransferJob
                {
                    Direction = direction,
                    LocalPath = LocalPath(localDir, f.Key),
                    RemotePath = RemoteClient.Combine(remoteDir, f.Key),
                    Size = f.Value,
                })
                .ToList();

        private static string LocalPath(string root, string relative) =>
            relative.Length == 0 ? root : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>Paths relative to root with '/' separators; root itself is the folder "".</summary>
        public static SyncIndex IndexLocal(string root)
        {
            var index = new SyncIndex();
            // A missing local folder gives an empty index without even the root "", so a download
            // into it creates the root first.
            if (!Directory.Exists(root))
                return index;
            index.Dirs.Add(string.Empty);
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
                index.Dirs.Add(Path.GetRelativePath(root, dir).Replace(Path.DirectorySeparatorChar, '/'));
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                index.Files[Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/')] = new FileInfo(file).Length;
            return index;
        }

        /// <summary>Empty when the remote folder does not exist.</summary>
        public static async Task<SyncIndex> IndexRemoteAsync(RemoteClient client, string root, CancellationToken ct = default)
        {
            var index = new SyncIndex();
            // A stack gives a depth-first walk without recursion: each popped path is listed once
            // and its subfolders are pushed.
            var pending = new Stack<string>();
            pending.Push(string.Empty);
            while (pending.Count > 0)
            {
                var relative = pending.Pop();
                List<FtpItem> items;
                try
                {
                    // Only a failure to list the root is read as "no such folder" and yields the
                    // empty index; failures deeper down reach the caller.
                    items = await client.ListAsync(relative.Length == 0 ? root : RemoteClient.Combine(root, relative), ct);
                }
                catch (Exception) when (relative.Length == 0)
                {
                    return index;
                }
                // A folder enters Dirs only after it was listed, so "" is absent when the remote
                // root is missing.
                index.Dirs.Add(relative);
                foreach (var item in items)
                {
                    var path = relative.Length == 0 ? item.Name : relative + "/" + item.Name;
                    if (item.IsDirectory) pending.Push(path);
                    else index.Files[path] = item.Size;
                }
            }
            return index;
        }
    }
}
