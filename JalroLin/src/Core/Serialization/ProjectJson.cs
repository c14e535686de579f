/*
 * Turns a ScanReport into the JObject written as the .torvenex.json project index. Build copies
 * version stamps, timestamps, the PLC list, per-HMI-device counts, overall counts, fidelity
 * rollups, a fixed legend and the failure list into one object. Every count dictionary goes
 * through ToObject, so its key order comes from the values and keys, not from insertion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Serialization
{
    /// <summary>The scan's .torvenex.json project index.</summary>
    public static class ProjectJson
    {
        /// <summary>
        /// Builds the .torvenex.json index. Every collection is written in a fixed order so an
        /// unchanged scan yields the same JSON.
        /// </summary>
        public static JObject Build(ScanReport r)
        {
            // The format string writes a literal Z and does no conversion, so the time is written
            // exactly as stored. A null source folder leaves the property null.
            var root = new JObject
            {
                ["torvenex_version"] = ProjectScanner.Version,
                ["format"] = ProjectScanner.CacheFormat,
                ["record_revision"] = ProjectScanner.RecordRevision,
                ["generated_utc"] = r.GeneratedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["source"] = r.SourceFolder?.Replace('\\', '/'),
            };
            // When the newest source time is unknown, the key is left out rather than written as
            // null.
            if (r.SourceNewestUtc != null)
                root["source_newest_utc"] = r.SourceNewestUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

            // PLC names keep the report's list order; nothing here sorts them.
            root["plcs"] = new JArray(r.Plcs);

            var hmis = new JArray();
            // Devices keep list order; only each device's fidelity dictionary is reordered, by
            // ToObject.
            foreach (var h in r.HmiDevices)
                hmis.Add(new JObject
                {
                    ["name"] = h.Name,
                    ["artifacts"] = h.ArtifactCount,
                    ["screens"] = h.ScreenCount,
                    ["tag_tables"] = h.TagTableCount,
                    ["tags"] = h.TagCount,
                    ["fidelity"] = ToObject(h.FidelityRollup),
                });
            root["hmi_devices"] = hmis;

            root["counts"] = new JObject
            {
                ["artifacts"] = r.ArtifactCount,
                ["networks"] = r.NetworkCount,
                ["networks_empty"] = r.EmptyNetworkCount,
                ["code_blocks_without_logic"] = r.BlocksWithoutLogic,
                ["by_type"] = ToObject(r.CountsByType),
                ["by_language"] = ToObject(r.CountsByLanguage),
            };
            root["fidelity"] = ToObject(r.FidelityRollup);
            // This is native plus derived over ArtifactCount, to one decimal: 45 native and 30
            // derived of 200 artifacts gives 37.5.
            root["readable_percent"] = r.ReadablePercent;
            root["fidelity_legend"] = new JObject
            {
                ["native"] = "Directly represented — SCL source text, or a DB/UDT/tag-table structure.",
                ["derived"] = "LAD/FBD logic reconstructed into SCL from the wire graph. A projection, not source.",
                ["lossy"] = "LAD/FBD reconstruction proven incomplete by the coverage audit. Never judge or edit logic from it.",
                ["projection_partial"] = "XML complete and import-safe, but at least one network could not be decoded.",
                ["opaque"] = "Interface visible, body not readable (know-how protected, empty, or STL — whose lifted SCL is orientation only).",
                ["unrepresentable"] = "Openness cannot export this at all. Never propose an edit.",
                ["absent"] = "A file existed but could not be parsed — a defect, not a property of the block.",
            };

            var fails = new JArray();
            foreach (var f in r.Failures)
                fails.Add(new JObject { ["file"] = f.File, ["reason"] = f.Reason });
            root["failures"] = fails;

            // Diagnostics appear only when present, while failures is always written, even as an
            // empty array.
            if (r.Diagnostics.Count > 0)
                root["diagnostics"] = new JArray(r.Diagnostics);

            // This is 2 when any file failed and 0 otherwise; diagnostics never change it.
            root["exit_code"] = r.Failures.Count > 0 ? 2 : 0;
            return root;
        }

        private static JObject ToObject(Dictionary<string, int> d)
        {
            // Descending by count, then name: ties never depend on insertion
            // order, so the JSON stays byte-reproducible.
            var o = new JObject();
            // For {"SCL":3,"LAD":5,"FBD":3} this gives LAD, then FBD before SCL, because the tie
            // at 3 is broken by ordinal name.
            foreach (var kv in d.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal))
                o[kv.Key] = kv.Value;
            return o;
        }
    }
}
