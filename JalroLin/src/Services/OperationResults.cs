/*
 * Plain holders for the counts, omissions, specs and change lists of export, import and hardware
 * operations, with no logic beyond ToString and derived totals.
 */
using System;
using System.Collections.Generic;

namespace JalroLin.Services
{
    public class ExportOmission
    {
        public string Category;
        public string Name;
        public string Reason;
        public bool Unrepresentable;

        public override string ToString() => Category + " " + Name + ": " + Reason;
    }

    public class ExportResult
    {
        public int Blocks;
        public int TagTables;
        public int Types;
        public int WatchTables;
        public int ExternalSources;
        public int Screens;
        public int HmiTagTables;
        public int HmiOther;
        public int Unchanged;

        /// <summary>
        /// Unchanged is not part of Total.
        /// </summary>
        public int Total => Blocks + TagTables + Types + WatchTables + ExternalSources + Screens + HmiTagTables + HmiOther;

        /// <summary>
        /// Failures is derived from Omissions, so adding an omission is how an export failure is
        /// counted; ImportResult instead keeps Failures as a plain counter.
        /// </summary>
        public int Failures => Omissions.Count;

        public readonly List<ExportOmission> Omissions = new List<ExportOmission>();
        /// <summary>
        /// Keys are compared case-insensitively, so names differing only in case share one entry.
        /// </summary>
        public readonly Dictionary<string, DateTime> ModifiedDates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }

    public class ImportResult
    {
        public int Blocks;
        public int TagTables;
        public int Types;
        public int WatchTables;
        public int Failures;

        public int Total => Blocks + TagTables + Types + WatchTables;
    }

    public class ModuleSpec
    {
        public string ArticleNumber;
        public string Name;
        public int Position;
        public int? OutputStartByte;
        public int? InputStartByte;
    }

    public class HardwareResult
    {
        /// <summary>
        /// The lists are created with the object and are readonly, so they are never null.
        /// </summary>
        public readonly List<string> Removed = new List<string>();
        public readonly List<string> Added = new List<string>();
        public readonly List<string> Readdressed = new List<string>();
        public readonly List<string> Problems = new List<string>();
    }
}
