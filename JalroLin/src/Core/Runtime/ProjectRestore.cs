/*
 * Restores a project folder from a backup zip, either into a new sibling folder stamped with the
 * current time or in place. Restore verifies the zip and extracts it through ExtractSafe, which
 * checks every entry before writing anything. In place, the project is released and backed up and
 * the zip is extracted to a hidden staging folder. Only then is the current folder moved aside and
 * the extracted one moved into its name, with a move back if that fails. FindProject and Warn then
 * fill in the restored project file and any warnings.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace JalroLin.Core.Runtime
{
    // Restore of a project folder from one of its backup zips: either beside
    // the current project (a new, time-stamped folder) or in place, where the
    // current folder is swapped away only after the zip has been extracted.
    public static class ProjectRestore
    {
        /// <summary>
        /// Warn adds a warning when the restored project's full path is longer than this many
        /// characters; it never stops the restore.
        /// </summary>
        public const int PathWarnLength = 143;

        // Replaceable clock for the folder stamps.
        public static Func<DateTime> Now = () => DateTime.Now;

        // "latest" (or nothing) picks the newest restore point beside the project.
        public static string ResolveZip(string projectPath, string backup)
        {
            // Any other value is taken as a zip path and only made absolute here; Restore is where
            // it gets verified.
            if (string.IsNullOrWhiteSpace(backup) || backup.Equals("latest", StringComparison.OrdinalIgnoreCase))
            {
                var latest = ProjectBackup.List(projectPath, null).FirstOrDefault()
                    ?? throw new FileNotFoundException("No restore points found beside " + projectPath + ".");
                return latest.ZipPath;
            }
            return Path.GetFullPath(backup);
        }

        public static RestoreResult Restore(string projectPath, string zipPath, bool inPlace, TextWriter log = null)
        {
            log = log ?? TextWriter.Null;
            projectPath = Path.GetFullPath(projectPath);
            if (!ProjectBackup.Verify(zipPath, out var reason))
                throw new InvalidDataException("Backup does not verify: " + reason + " (" + zipPath + ")");

            // For C:\Work\Plant\Plant.ap19, folder is C:\Work\Plant and parent is C:\Work; at a
            // drive root parent falls back to folder itself.
            var folder = Path.GetDirectoryName(projectPath);
            var parent = Path.GetDirectoryName(folder) ?? folder;
            var stamp = Now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var result = new RestoreResult { Mode = inPlace ? "in_place" : "new_folder", Zip = zipPath };

            if (!inPlace)
            {
                // Example: a restore beside the project lands in C:\Work\Plant_restored_<stamp>,
                // with the stamp in yyyyMMdd-HHmmss form.
                var target = Path.Combine(parent, Path.GetFileName(folder) + "_restored_" + stamp);
                var restored = ExtractSafe(zipPath, target);
                result.RestoredFolder = restored;
                result.RestoredProject = FindProject(restored, Path.GetFileName(projectPath));
                Warn(result);
                log.WriteLine("Restored " + Path.GetFileName(zipPath) + " into " + restored + " (the current project is untouched).");
                return result;
            }

            // In place: let go of the project, keep a backup of what is there now,
            // extract beside it and only then swap the folders.
            SessionCoordinator.ReleaseProject?.Invoke(projectPath);
            // A pre-restore backup is made only if the folder still exists; otherwise
            // PreRestoreBackup stays null and nothing is displaced.
            result.PreRestoreBackup = Directory.Exists(folder)
                ? ProjectBackup.Create(projectPath, null, log, "pre-restore").ZipPath
                : null;

            var stage = Path.Combine(parent, "." + Path.GetFileName(folder) + ".restoring-" + stamp);
            var replaced = folder + ".replaced-" + stamp;
            var displaced = false;
            try
            {
                // Extracting before touching the current folder means a bad or unreadable zip
                // fails while the project is still in place.
                var extracted = ExtractSafe(zipPath, stage);
                if (Directory.Exists(folder))
                {
                    Directory.Move(folder, replaced);
                    displaced = true;
                }
                Directory.Move(extracted, folder);
                // ExtractSafe may return a folder inside stage; after the move, stage is only an
                // empty wrapper. When stage itself was moved, this delete fails and the failure is
                // ignored.
                try { Directory.Delete(stage, true); } catch { }
            }
            catch
            {
                // The old folder is moved back only if it was displaced and the new one did not
                // take its name, so a completed swap is never undone.
                if (displaced && !Directory.Exists(folder))
                {
                    try { Directory.Move(replaced, folder); } catch { }
                }
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
                throw;
            }

            result.ReplacedFolder = displaced ? replaced : null;
            result.RestoredFolder = folder;
            result.RestoredProject = FindProject(folder, Path.GetFileName(projectPath));
            Warn(result);
            log.WriteLine("Restored " + Path.GetFileName(zipPath) + " in place. Previous folder kept as " + replaced +
                "; pre-restore backup " + result.PreRestoreBackup + ".");
            return result;
        }

        private static void Warn(RestoreResult result)
        {
            if (result.RestoredProject == null)
            {
                result.Warnings.Add("no project file of that name found in the restored folder");
                return;
            }
            if (result.RestoredProject.Length > PathWarnLength)
                result.Warnings.Add(string.Format(
                    "restored project path is {0} characters (> {1}); TIA Portal may refuse to open it — move it to a shorter path.",
                    result.RestoredProject.Length, PathWarnLength));
        }

        // The shallowest file of that name below the folder.
        private static string FindProject(string folder, string fileName)
        {
            if (!Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, fileName, SearchOption.AllDirectories)
                .OrderBy(f => f.Length)
                .FirstOrDefault();
        }

        // Extracts the zip into target after checking that no entry leaves it.
        // Returns the single top-level folder of the zip, or target itself when
        // the zip holds anything else.
        public static string ExtractSafe(string zipPath, string target)
        {
            // The trailing separator keeps a sibling such as C:\out2 from passing the prefix check
            // for C:\out.
            var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // All entries are checked before any file is written, so a zip with one escaping
                // entry leaves nothing behind.
                foreach (var entry in zip.Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Zip entry escapes the target folder (zip slip): " + entry.FullName);
                }

                Directory.CreateDirectory(root);
                foreach (var entry in zip.Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(dest);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Overwrite is off, so an entry whose file already exists, such as a
                        // duplicate name, throws instead of replacing it.
                        entry.ExtractToFile(dest, false);
                    }
                }
            }

            // When the zip holds exactly one top-level folder and no top-level files, that folder
            // is returned, so a zip of Plant\... yields <target>\Plant.
            var top = Directory.GetDirectories(root);
            if (top.Length != 1 || Directory.GetFiles(root).Length != 0)
                return root.TrimEnd(Path.DirectorySeparatorChar);
            return top[0];
        }
    }
}
