/*
 * Holds the outcome of a restore: the mode and zip, the restored paths, the pre-restore backup,
 * the replaced folder and any warnings.
 */
using System.Collections.Generic;
using System.IO.Compression;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Outcome of a restore.
    /// </summary>
    public sealed class RestoreResult
    {
        public string Mode;
        public string Zip;
        public string RestoredProject;
        public string RestoredFolder;
        public string PreRestoreBackup;
        public string ReplacedFolder;
        /// <summary>
        /// Starts empty, so callers can add warnings directly.
        /// </summary>
        public List<string> Warnings = new List<string>();
    }
}
