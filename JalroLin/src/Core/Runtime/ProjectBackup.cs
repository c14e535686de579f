using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// A project backup zip and what is known about it.
    /// </summary>
    public sealed class BackupInfo
    {
        public string ZipPath;
        /// <summary>sha256 + reason, written next to the zip; absent for bare zips.</summary>
        public string SidecarPath;
        public string Project;
        public string Reason;
        public string Sha256;
        public DateTime CreatedUtc;
        public long Bytes;
    }

    public static class ProjectBackup
    {
        /// <summary>Default number of backups Prune keeps.</summary>
        public const int DefaultKeep = 20;
        public const string Marker = "_torvenex_backup_";

        /// <summary>
        /// Zips the project's parent folder (projects must live in their own folder) BEFORE a write.
        /// <paramref name="backupDir"/> overrides the default location; otherwise it lands next to
        /// the project folder.
        /// </summary>
        public static string Create(string projectPath, string backupDir, TextWriter log)
        {
            // Keeps the older string-returning signature and uses the default reason.
            return Create(projectPath, backupDir, log, "pre-write").ZipPath;
        }

        /// <summary>
        /// Same archive, plus a reason and a sha256 integrity sidecar that also records the
        /// tool version. The project is released first so the archive is taken while it is closed.
        /// </summary>
        public static BackupInfo Create(string projectPath, string backupDir, TextWriter log, string reason)
        {
            // Close before archiving.
            SessionCoordinator.ReleaseProject?.Invoke(Path.GetFullPath(projectPath));

            // The whole folder holding the project file is archived, not just the project file.
            var parent = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            var name = Path.GetFileNameWithoutExtension(projectPath);
            var dir = BackupDirFor(projectPath, backupDir);
            Directory.CreateDirectory(dir);
            var utc = UtcNow();
            // The name uses local time to the second, while the sidecar records UTC. Two backups
            // in the same second get "-2", "-3" and so on.
            var stamp = utc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var zip = Path.Combine(dir, name + Marker + stamp + ".zip");
            for (var i = 2; File.Exists(zip); i++)
            {
                zip = Path.Combine(dir, name + Marker + stamp + "-" + i + ".zip");
            }

            log?.WriteLine("Backing up project folder to " + zip + " ...");
            // includeBaseDirectory keeps the project folder name as the top-level entry in the
            // zip.
            ZipFile.CreateFromDirectory(parent, zip, CompressionLevel.Fastest, includeBaseDirectory: true);

            // The hash is taken after the zip is closed, so Verify can detect any later change to
            // the file.
            var hash = Sha256File(zip);
            var info = new BackupInfo
            {
                ZipPath = zip,
                SidecarPath = Path.ChangeExtension(zip, ".json"),
                Project = Path.GetFullPath(projectPath),
                Reason = String.IsNullOrWhiteSpace(reason) ? "pre-write" : reason,
                Sha256 = hash,
                CreatedUtc = utc,
                Bytes = new FileInfo(zip).Length
            };
            // The sidecar shares the zip's base name with a .json extension. List, Verify and
            // Prune all find it that way.
            File.WriteAllText(info.SidecarPath, new JObject
            {
                ["schema"] = "jalrolin.backup/1",
                ["project"] = info.Project,
                ["reason"] = info.Reason,
                ["sha256"] = info.Sha256,
                ["created_utc"] = info.CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["bytes"] = info.Bytes,
                ["jalrolin_version"] = ProductInfo.Version
            }.ToString());
            return info;
        }

        /// <summary>
        /// The backup directory for a project: explicit dir wins; otherwise the folder that
        /// contains the project folder (projects live in folderPath/name/name.ap*).
        /// </summary>
        public static string BackupDirFor(string projectPath, string backupDir)
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            if (!String.IsNullOrEmpty(backupDir))
            {
                return Path.GetFullPath(backupDir);
            }
            // For a project at C:\p\Line1\Line1.ap17 this is C:\p. A project folder at a drive
            // root has no grandparent, so the backup falls back to that folder itself.
            return Path.GetDirectoryName(parent) ?? parent;
        }

        /// <summary>
        /// Backups of a project, newest first, read from their sidecars. Zips without a
        /// sidecar are still listed from file metadata.
        /// </summary>
        public static List<BackupInfo> List(string projectPath, string backupDir = null)
        {
            var dir = BackupDirFor(projectPath, backupDir);
            var name = Path.GetFileNameWithoutExtension(projectPath);
            var found = new List<BackupInfo>();
            if (!Directory.Exists(dir))
            {
                return found;
            }
            // The pattern uses the project name plus the marker, so backups of other projects in
            // the same folder are not matched.
            foreach (var zip in Directory.GetFiles(dir, name + Marker + "*.zip"))
            {
                var info = new BackupInfo { ZipPath = zip, SidecarPath = Path.ChangeExtension(zip, ".json"), Bytes = new FileInfo(zip).Length };
                if (File.Exists(info.SidecarPath))
                {
                    try
                    {
                        var side = CacheJson.ParseFile(info.SidecarPath);
                        info.Project = (string)side["project"];
                        info.Reason = (string)side["reason"];
                        info.Sha256 = (string)side["sha256"];
                        // If the sidecar timestamp is missing or fails to parse, CreatedUtc stays
                        // default and the file time is used below.
                        CacheJson.TryParseUtc((string)side["created_utc"], out info.CreatedUtc);
                    }
                    catch
                    {
                        // tolerate a damaged sidecar — the zip is still a backup
                    }
                }
                if (info.CreatedUtc == default(DateTime))
                {
                    info.CreatedUtc = File.GetLastWriteTimeUtc(zip);
                }
                found.Add(info);
            }
            // Entries with equal timestamps (one second) put the higher counter first: X-2.zip is
            // newer than X.zip, X-10.zip than X-9.zip. Prune keeps the same order.
            return found.OrderByDescending(b => b.CreatedUtc).ThenByDescending(b => b.ZipPath.Length).ThenByDescending(b => b.ZipPath, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Integrity check: the zip opens and lists at least one entry, and — when a sidecar
        /// hash exists — the digest matches.
        /// </summary>
        public static bool Verify(string zipPath, out string problem)
        {
            problem = null;
            if (!File.Exists(zipPath))
            {
                problem = "zip not found";
                return false;
            }
            var side = Path.ChangeExtension(zipPath, ".json");
            if (File.Exists(side))
            {
                try
                {
                    var recorded = (string)CacheJson.ParseFile(side)["sha256"];
                    // A sidecar with no recorded hash skips the digest check. Only the zip
                    // structure is checked then.
                    if (!String.IsNullOrEmpty(recorded) && !String.Equals(recorded, Sha256File(zipPath), StringComparison.OrdinalIgnoreCase))
                    {
                        problem = "sha256 mismatch: the zip changed after it was written";
                        return false;
                    }
                }
                catch (Exception e)
                {
                    problem = "sidecar unreadable: " + e.Message;
                    return false;
                }
            }
            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    if (archive.Entries.Count == 0)
                    {
                        problem = "zip is empty";
                        return false;
                    }
                    foreach (var entry in archive.Entries)
                    {
                        // Reading each entry's length walks the whole central directory, so a
                        // truncated archive throws here.
                        _ = entry.Length;
                    }
                }
            }
            catch (Exception e)
            {
                problem = "zip unreadable: " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the newest backups, deletes the rest together with their sidecars.
        /// </summary>
        public static List<string> Prune(string projectPath, string backupDir = null, int keep = DefaultKeep)
        {
            var removed = new List<string>();
            // At least one backup is always kept, even when keep is zero or negative. With keep =
            // 20 and 25 backups, the 5 oldest are removed.
            foreach (var old in List(projectPath, backupDir).Skip(Math.Max(1, keep)))
            {
                try
                {
                    File.Delete(old.ZipPath);
                    // A zip is reported as removed only if both deletes succeed. If the sidecar
                    // delete fails after the zip is gone, the zip is still missing from the list.
                    if (File.Exists(old.SidecarPath))
                    {
                        File.Delete(old.SidecarPath);
                    }
                    removed.Add(old.ZipPath);
                }
                catch
                {
                    // best effort only
                }
            }
            return removed;
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                // Gives 64 lowercase hex characters, which matches the sidecar format. Verify also
                // compares without regard to case.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Clock seam for tests.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
    }
}
