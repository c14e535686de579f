/*
 * Compares two XML block exports by structure rather than as text, and turns compare results into
 * a plain-text change report. Loading from files or from strings leads into CompareDocuments,
 * which picks the block element and compares its leaf header fields and interface sections. It
 * then branches on the element name to compare tag entries, watch/force entries or networks, and
 * every step appends XmlDifference records to one shared list. Networks are paired in three passes
 * (source hash, then title, then position), and each changed pair carries rendered text from
 * XmlBlockRenderer. GenerateChangeReport reuses the differences already stored on each
 * CompareResult or computes and stores them, then prints them grouped by category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using JalroLin.Models;

namespace JalroLin.Services
{
    /// <summary>
    /// Semantic XML diff engine for TIA Portal block exports.
    /// Compares the actual XML content (interface, networks, tags) instead
    /// of doing raw line-by-line text comparison.
    /// </summary>
    public static class XmlDiffService
    {
        // ═══ File-level comparison ═══

        /// <summary>Compare two XML block export files semantically.</summary>
        public static List<XmlDifference> CompareBlockFiles(string fileA, string fileB)
        {
            // Every outcome, including a load or comparison failure, comes back as a list, so
            // callers never see the exception.
            var diffs = new List<XmlDifference>();
            try
            {
                // XDocument.Load without LoadOptions drops insignificant whitespace, so
                // indentation differences between the two files never reach the comparison or the
                // network hashes.
                var docA = XDocument.Load(fileA);
                var docB = XDocument.Load(fileB);
                CompareDocuments(docA, docB, diffs);
            }
            catch (Exception ex)
            {
                // Any exception from loading or from the comparison itself lands here, for example
                // ToDictionary in CompareHeaderFields meeting two leaf fields with the same name.
                // Entries found before the failure stay in diffs, followed by this single
                // parse-error entry with the message in NewValue.
                diffs.Add(new XmlDifference
                {
                    Category = XmlDiffCategory.Other,
                    DiffType = XmlDiffType.Changed,
                    Label = "Parse error",
                    NewValue = ex.Message
                });
            }
            return diffs;
        }

        /// <summary>Compare two XML strings semantically (used for SW vs disk).</summary>
        public static List<XmlDifference> CompareBlockContents(string xmlA, string xmlB)
        {
            // Same flow as CompareBlockFiles but for in-memory XML. On failure any partial results
            // are dropped and only one entry is returned, with the message in OldValue rather than
            // NewValue.
            try
            {
                var docA = XDocument.Parse(xmlA);
                var docB = XDocument.Parse(xmlB);
                return CompareBlockDocuments(docA, docB);
            }
            catch (Exception ex)
            {
                return new List<XmlDifference>
                {
                    new XmlDifference
                    {
                        Label = "Parse error",
                        OldValue = ex.Message,
                        Category = XmlDiffCategory.Other,
                        DiffType = XmlDiffType.Changed
                    }
                };
            }
        }

        /// <summary>Compare two loaded XDocuments and return semantic differences.</summary>
        private static List<XmlDifference> CompareBlockDocuments(XDocument docA, XDocument docB)
        {
            // Gives CompareDocuments a fresh list to fill and returns it.
            var diffs = new List<XmlDifference>();
            CompareDocuments(docA, docB, diffs);
            return diffs;
        }

        // ═══ Core comparison logic ═══

        private static void CompareDocuments(XDocument docA, XDocument docB, List<XmlDifference> diffs)
        {
            var rootA = docA.Root;
            // The block is the first root child, in document order, that is neither DocumentInfo
            // nor Engineering. Names are matched by local name, so any namespace on the elements
            // is ignored.
            var blockElemA = rootA?.Elements().FirstOrDefault(e =>
                e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
            var rootB = docB.Root;
            var blockElemB = rootB?.Elements().FirstOrDefault(e =>
                e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");

            // If either document lacks such an element, nothing is reported, so an export without
            // one compares as equal to any other.
            if (blockElemA == null || blockElemB == null) return;

            // Two different element kinds can't be compared field by field, so only the kind
            // change is reported and every later step is skipped.
            if (blockElemA.Name.LocalName != blockElemB.Name.LocalName)
            {
                diffs.Add(new XmlDifference
                {
                    Category = XmlDiffCategory.Header,
                    DiffType = XmlDiffType.Changed,
                    Label = "Document type",
                    OldValue = blockElemA.Name.LocalName,
                    NewValue = blockElemB.Name.LocalName
                });
                return;
            }

            // docType drives every later branch through substring checks. Any name containing
            // "Tags" is handled as a tag table and any containing "WatchAndForce" as a watch
            // table; every other name is handled as code with networks.
            string docType = blockElemA.Name.LocalName;
            var attrA = blockElemA.Element("AttributeList");
            var attrB = blockElemB.Element("AttributeList");

            // Header and interface checks need both AttributeList elements. If only one side has
            // it, its fields are reported neither as added nor as removed.
            if (attrA != null && attrB != null)
            {
                CompareHeaderFields(attrA, attrB, diffs);

                // Skip interface comparison for Tag Tables and Watch/Force Tables
                // (they use different member structures — no Sections/Member elements)
                if (!docType.Contains("Tags") && !docType.Contains("WatchAndForce"))
                {
                    CompareInterface(attrA, attrB, diffs);
                }
            }

            // ObjectList holds the entries or networks. As with AttributeList, when one side has
            // none, that whole part is skipped without any entry.
            var objA = blockElemA.Element("ObjectList");
            var objB = blockElemB.Element("ObjectList");

            if (docType.Contains("Tags"))
            {
                // Tag Table: compare individual tag entries
                if (objA != null && objB != null)
                    CompareTagEntries(objA, objB, diffs);
            }
            else if (docType.Contains("WatchAndForce"))
            {
                // Watch & Force Table: compare address entries
                if (objA != null && objB != null)
                    CompareWatchEntries(objA, objB, diffs);
            }
            else
            {
                // FC/FB/OB: compare networks
                if (objA != null && objB != null)
                    CompareNetworks(objA, objB, diffs);
            }
        }

        // ═══ Header field comparison ═══

        // Volatile XML fields that change on save but not when logic changes.
        // These are normalized out before comparison to prevent false positives.
        private static readonly HashSet<string> VolatileFieldNames = VolatileFields.Names;

        /// <summary>
        /// Compares only the leaf children of AttributeList (elements without child elements),
        /// leaving out Interface and every name in VolatileFieldNames, and uses the trimmed text as
        /// the value. Keys here use the default case-sensitive comparer, unlike the
        /// case-insensitive maps elsewhere. Example: A has X="1" and B has X="2" plus a new leaf Y,
        /// which gives one Changed entry for X and one Added entry for Y.
        /// </summary>
        private static void CompareHeaderFields(XElement attrA, XElement attrB,
            List<XmlDifference> diffs)
        {
            var fieldsA = attrA.Elements()
                .Where(e => e.Name.LocalName != "Interface"
                         && !VolatileFieldNames.Contains(e.Name.LocalName)
                         && !e.HasElements)
                .ToDictionary(e => e.Name.LocalName, e => e.Value?.Trim() ?? "");
            var fieldsB = attrB.Elements()
                .Where(e => e.Name.LocalName != "Interface"
                         && !VolatileFieldNames.Contains(e.Name.LocalName)
                         && !e.HasElements)
                .ToDictionary(e => e.Name.LocalName, e => e.Value?.Trim() ?? "");

            // Walks A first for removals and changes in A's order, then B for names A lacks, so
            // additions always come after the other header entries.
            foreach (var kvp in fieldsA)
            {
                if (!fieldsB.TryGetValue(kvp.Key, out var valB))
                {
                    diffs.Add(Diff(XmlDiffCategory.Header, XmlDiffType.Removed,
                        kvp.Key, kvp.Value, null));
                }
                else if (kvp.Value != valB)
                {
                    diffs.Add(Diff(XmlDiffCategory.Header, XmlDiffType.Changed,
                        kvp.Key, kvp.Value, valB));
                }
            }
            foreach (var kvp in fieldsB.Where(k => !fieldsA.ContainsKey(k.Key)))
            {
                diffs.Add(Diff(XmlDiffCategory.Header, XmlDiffType.Added,
                    kvp.Key, null, kvp.Value));
            }
        }

        // ═══ Interface comparison ═══

        private static void CompareInterface(XElement attrA, XElement attrB,
            List<XmlDifference> diffs)
        {
            // Both sides look only for Interface directly under AttributeList. When one side has
            // none, GetSections gives an empty map for it, and every member of the other side is
            // reported as added or removed.
            var ifaceA = attrA.Element("Interface");
            var ifaceB = attrB.Element("Interface");

            if (ifaceA == null && ifaceB == null) return;

            // Sections are keyed by their Name attribute, case-insensitively, and the first
            // occurrence of a name wins.
            var sectA = GetSections(ifaceA);
            var sectB = GetSections(ifaceB);

            foreach (var kvp in sectA)
            {
                if (sectB.TryGetValue(kvp.Key, out var elemB))
                    CompareSectionMembers(kvp.Key, kvp.Value, elemB, diffs);
                else
                {
                    // When a whole section is missing from B, each of its direct members is
                    // reported as removed, with its type as the old value. Nested sub-fields are
                    // not listed.
                    foreach (var m in GetMembers(kvp.Value))
                        diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Removed,
                            kvp.Key + "." + MemberName(m), MemberType(m), null));
                }
            }
            // Sections found only in B are handled the mirror way: each direct member is reported
            // as added, with its type as the new value.
            foreach (var kvp in sectB.Where(k => !sectA.ContainsKey(k.Key)))
            {
                foreach (var m in GetMembers(kvp.Value))
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Added,
                        kvp.Key + "." + MemberName(m), null, MemberType(m)));
            }
        }

        /// <summary>
        /// Pairs the direct members of one section by name. For each pair it checks the data type,
        /// the Remanence attribute, the start value and the comment, then the nested sub-fields.
        /// Labels take the form section.member, with a bracketed suffix for the attribute checks.
        /// Example: member Speed in section S with start value 0 in A and 10 in B yields the label
        /// "S.Speed [StartValue]" with old value 0 and new value 10.
        /// </summary>
        private static void CompareSectionMembers(string sectionName,
            XElement sectA, XElement sectB, List<XmlDifference> diffs)
        {
            // All members without a Name attribute share the empty key, so only the first of them
            // is compared. Later members whose names match case-insensitively are dropped.
            var membA = SafeToDictionary(GetMembers(sectA), m => MemberName(m));
            var membB = SafeToDictionary(GetMembers(sectB), m => MemberName(m));

            foreach (var kvp in membA)
            {
                string typeA = MemberType(kvp.Value);
                // A member missing from B is reported once, with its type, and its sub-fields are
                // not visited.
                if (!membB.TryGetValue(kvp.Key, out var elemB))
                {
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Removed,
                        sectionName + "." + kvp.Key, typeA, null));
                    continue;
                }
                string typeB = MemberType(elemB);
                // Types are compared ordinally and case-sensitively on the Datatype attribute; a
                // missing attribute reads as an empty string.
                if (typeA != typeB)
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Changed,
                        sectionName + "." + kvp.Key, typeA, typeB));

                // Check Remanence attribute on Member element
                var remA = kvp.Value.Attribute("Remanence")?.Value;
                // A missing attribute is shown as "(none)", so a remanence value that was added or
                // removed still reads as a change from or to something.
                var remB = elemB.Attribute("Remanence")?.Value;
                if (remA != remB && (remA != null || remB != null))
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Changed,
                        sectionName + "." + kvp.Key + " [Remanence]",
                        remA ?? "(none)", remB ?? "(none)"));

                // Check StartValue
                var svA = kvp.Value.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim();
                // Descendants searches the whole member subtree, so the value taken is the first
                // StartValue in document order. For a structured member this may belong to a
                // sub-field.
                var svB = elemB.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim();
                if (svA != svB && (svA != null || svB != null))
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Changed,
                        sectionName + "." + kvp.Key + " [StartValue]",
                        svA ?? "(none)", svB ?? "(none)"));

                // Check Comment
                var commA = kvp.Value.Descendants().FirstOrDefault(e => e.Name.LocalName == "MultiLanguageText")?.Value?.Trim();
                // The comment is the first MultiLanguageText in the member subtree, found the same
                // way as the start value.
                var commB = elemB.Descendants().FirstOrDefault(e => e.Name.LocalName == "MultiLanguageText")?.Value?.Trim();
                // Joining the two strings treats null and empty as equal. null against "" gives ""
                // and is ignored, while null against "x" gives "x" and is reported.
                if (commA != commB && !string.IsNullOrEmpty(commA + commB))
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Changed,
                        sectionName + "." + kvp.Key + " [Comment]",
                        commA ?? "(none)", commB ?? "(none)"));

                // Recurse into nested members (UDT sub-fields, arrays)
                var nestedA = GetNestedMembers(kvp.Value);
                // Recursion happens only when at least one side has sub-fields, so simple members
                // stop here.
                var nestedB = GetNestedMembers(elemB);
                if (nestedA.Count > 0 || nestedB.Count > 0)
                    CompareNestedMembers(sectionName + "." + kvp.Key, nestedA, nestedB, diffs);
            }
            // Members that exist only in B are reported as added, with B's type as the new value.
            foreach (var kvp in membB.Where(k => !membA.ContainsKey(k.Key)))
            {
                diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Added,
                    sectionName + "." + kvp.Key, null, MemberType(kvp.Value)));
            }
        }

        /// <summary>
        /// Recursively navigates UDT/struct hierarchy.
        /// UDT XML: Member → Sections → Section(Name="None") → Member (sub-fields)
        /// Non-UDT XML: Member → Member (sub-fields)
        /// </summary>
        private static List<XElement> GetNestedMembers(XElement member)
        {
            // UDT / struct: Member > Sections > Section > Member
            var result = member.Elements()
                .Where(e => e.Name.LocalName == "Sections")
                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section"))
                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Member"))
                .ToList();
            // If the Sections/Section/Member path finds anything, direct Member children are not
            // read. Otherwise they are the fallback, and an empty result marks a leaf member.
            if (result.Count > 0) return result;
            return member.Elements().Where(e => e.Name.LocalName == "Member").ToList();
        }

        /// <summary>
        /// Uses the same name pairing as CompareSectionMembers, but checks only name and data type
        /// at each level. The dotted path grows by one segment per level, for example
        /// S.Motor.Cfg.Speed. Remanence, start values and comments of sub-fields are not compared
        /// here, and recursion depth follows the XML nesting.
        /// </summary>
        private static void CompareNestedMembers(string parentPath,
            List<XElement> membersA, List<XElement> membersB, List<XmlDifference> diffs)
        {
            // Same duplicate rule as for sections: the first member per case-insensitive name
            // wins.
            var dictA = SafeToDictionary(membersA, m => MemberName(m));
            var dictB = SafeToDictionary(membersB, m => MemberName(m));

            foreach (var kvp in dictA)
            {
                string typeA = MemberType(kvp.Value);
                // A sub-field missing from B is reported with its full dotted path, and its own
                // children are not visited.
                if (!dictB.TryGetValue(kvp.Key, out var elemB))
                {
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Removed,
                        parentPath + "." + kvp.Key, typeA, null));
                    continue;
                }
                string typeB = MemberType(elemB);
                if (typeA != typeB)
                    diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Changed,
                        parentPath + "." + kvp.Key, typeA, typeB));

                // Recurse deeper
                var nestedA = GetNestedMembers(kvp.Value);
                var nestedB = GetNestedMembers(elemB);
                if (nestedA.Count > 0 || nestedB.Count > 0)
                    CompareNestedMembers(parentPath + "." + kvp.Key, nestedA, nestedB, diffs);
            }
            foreach (var kvp in dictB.Where(k => !dictA.ContainsKey(k.Key)))
            {
                diffs.Add(Diff(XmlDiffCategory.Interface, XmlDiffType.Added,
                    parentPath + "." + kvp.Key, null, MemberType(kvp.Value)));
            }
        }

        // ═══ Network comparison ═══

        private static void CompareNetworks(XElement objA, XElement objB,
            List<XmlDifference> diffs)
        {
            // Compile units are taken in document order, and the network numbers in every label
            // refer to that order.
            var unitsA = GetCompileUnits(objA);
            var unitsB = GetCompileUnits(objB);

            // Build structured representations for each network
            var sourcesA = unitsA.Select(n => new
            {
                Hash = HashSource(n),
                Title = NetworkTitle(n),
                Element = n
            }).ToList();
            // Each network gets a hash of its NetworkSource and its title. The hash decides exact
            // matches and the title drives the second pass.
            var sourcesB = unitsB.Select(n => new
            {
                Hash = HashSource(n),
                Title = NetworkTitle(n),
                Element = n
            }).ToList();

            // matched[j] marks B networks that are already paired, and matchedA[i] holds the B
            // index paired with A network i, or -1 while it is unpaired. Together they keep each
            // network in at most one pair across all three passes.
            var matched = new bool[sourcesB.Count];
            var matchedA = new int[sourcesA.Count];
            for (int i = 0; i < matchedA.Length; i++) matchedA[i] = -1;

            // Phase 1: exact structural match (same source hash)
            for (int i = 0; i < sourcesA.Count; i++)
            {
                // A network without NetworkSource hashes to empty and is left out of exact
                // matching; otherwise all such networks would pair with each other.
                if (string.IsNullOrEmpty(sourcesA[i].Hash)) continue;
                for (int j = 0; j < sourcesB.Count; j++)
                {
                    if (matched[j]) continue;
                    // Each A network takes the first unpaired B network with the same hash,
                    // whatever its position. Example: A=[h1,h2] and B=[h2,h1] pair A1 with B2 and
                    // A2 with B1, and produce no entries when the titles agree.
                    if (sourcesA[i].Hash == sourcesB[j].Hash)
                    {
                        matchedA[i] = j;
                        matched[j] = true;
                        // For exact matches, a different title is the only thing that can be
                        // reported.
                        if (sourcesA[i].Title != sourcesB[j].Title)
                            diffs.Add(Diff(XmlDiffCategory.Network, XmlDiffType.Changed,
                                $"Network {i + 1} (title only)",
                                sourcesA[i].Title, sourcesB[j].Title));
                        break;
                    }
                }
            }

            // Phase 2: match by title (structure changed)
            for (int i = 0; i < sourcesA.Count; i++)
            {
                if (matchedA[i] >= 0) continue;
                for (int j = 0; j < sourcesB.Count; j++)
                {
                    if (matched[j]) continue;
                    // The second pass pairs leftovers with the first unpaired B network that has
                    // the same title, compared ordinally and case-sensitively. The placeholder
                    // title is excluded so that unnamed networks aren't paired with arbitrary
                    // others.
                    if (sourcesA[i].Title == sourcesB[j].Title &&
                        sourcesA[i].Title != "(untitled)")
                    {
                        matchedA[i] = j;
                        matched[j] = true;
                        // This is a modified network — show rendered logic
                        var detail = BuildNetworkDetail(
                            unitsA[i], unitsB[j],
                            out string renderedA, out string renderedB);
                        // The label and OldValue use A's number and title. NewValue stays null
                        // because the titles are equal, and Detail, DetailA and DetailB carry the
                        // rendered logic of both sides.
                        var diff = Diff(XmlDiffCategory.Network, XmlDiffType.Changed,
                            $"Network {i + 1}: {sourcesA[i].Title}",
                            sourcesA[i].Title, null);
                        diff.Detail = detail;
                        diff.DetailA = renderedA;
                        diff.DetailB = renderedB;
                        diffs.Add(diff);
                        break;
                    }
                }
            }

            // Phase 3: positional matching for remaining unmatched
            for (int i = 0; i < sourcesA.Count; i++)
            {
                if (matchedA[i] >= 0) continue;
                // The third pass tries only the same index in B, and only if that B network is
                // still unpaired. Example: A=[a1,a2] and B=[b1,b2] with all hashes different and
                // no titles pair a1 with b1 and a2 with b2 as changed networks. If b2 had already
                // been taken in pass 1, a2 stays unpaired and is later reported as removed.
                if (i < sourcesB.Count && !matched[i])
                {
                    matchedA[i] = i;
                    matched[i] = true;
                    var detail = BuildNetworkDetail(
                        unitsA[i], unitsB[i],
                        out string renderedA, out string renderedB);
                    // NewValue is set only when the titles differ, so a null NewValue means the
                    // title was kept.
                    var diff = Diff(XmlDiffCategory.Network, XmlDiffType.Changed,
                        $"Network {i + 1}",
                        sourcesA[i].Title, sourcesA[i].Title == sourcesB[i].Title ? null : sourcesB[i].Title);
                    diff.Detail = detail;
                    diff.DetailA = renderedA;
                    diff.DetailB = renderedB;
                    diffs.Add(diff);
                }
            }

            // Report removals
            for (int i = 0; i < sourcesA.Count; i++)
            {
                // Any A network still unpaired after all three passes is reported as removed,
                // labelled with its position in A.
                if (matchedA[i] < 0)
                {
                    diffs.Add(Diff(XmlDiffCategory.Network, XmlDiffType.Removed,
                        $"Network {i + 1}", sourcesA[i].Title, null));
                }
            }

            // Account for networks in B not matched at all
            for (int j = 0; j < sourcesB.Count; j++)
            {
                // B networks that were never paired are reported as added, labelled with their
                // position in B. Added and Removed labels can therefore count from different
                // lists.
                if (!matched[j])
                {
                    diffs.Add(Diff(XmlDiffCategory.Network, XmlDiffType.Added,
                        $"Network {j + 1}", null, sourcesB[j].Title));
                }
            }
        }

        // ═══ Tag Table comparison ═══

        /// <summary>Compares the tag entries of two tag tables.</summary>
        private static void CompareTagEntries(XElement objA, XElement objB,
            List<XmlDifference> diffs)
        {
            // Extract Name, LogicalAddress, DataTypeName from PlcTag entries
            var tagsA = ExtractTags(objA);
            // Both sides are maps keyed by tag name, case-insensitively, so a renamed tag shows up
            // as one removal plus one addition.
            var tagsB = ExtractTags(objB);

            foreach (var kvp in tagsA)
            {
                if (!tagsB.TryGetValue(kvp.Key, out var bVal))
                {
                    diffs.Add(Diff(XmlDiffCategory.Tag, XmlDiffType.Removed,
                        kvp.Key, $"{kvp.Value.address} : {kvp.Value.type}", null));
                    continue;
                }
                // Address, data type and comment are checked separately, so one tag can yield up
                // to three Changed entries, each labelled with the tag name and the field.
                if (kvp.Value.address != bVal.address)
                    diffs.Add(Diff(XmlDiffCategory.Tag, XmlDiffType.Changed,
                        kvp.Key + " Address", kvp.Value.address, bVal.address));
                if (kvp.Value.type != bVal.type)
                    diffs.Add(Diff(XmlDiffCategory.Tag, XmlDiffType.Changed,
                        kvp.Key + " DataType", kvp.Value.type, bVal.type));
                // A comment is either null or a non-empty string, never empty, so tags without a
                // comment on both sides compare equal.
                if (kvp.Value.comment != bVal.comment)
                    diffs.Add(Diff(XmlDiffCategory.Tag, XmlDiffType.Changed,
                        kvp.Key + " Comment", kvp.Value.comment ?? "", bVal.comment ?? ""));
            }
            foreach (var kvp in tagsB.Where(k => !tagsA.ContainsKey(k.Key)))
            {
                diffs.Add(Diff(XmlDiffCategory.Tag, XmlDiffType.Added,
                    kvp.Key, null, $"{kvp.Value.address} : {kvp.Value.type}"));
            }
        }

        /// <summary>
        /// Collects each direct ObjectList child whose local name contains PlcTag but not Table.
        /// For each it reads the name, logical address and data type, plus the first non-empty
        /// MultiLanguageText under its AttributeList.
        /// </summary>
        private static Dictionary<string, (string address, string type, string comment)> ExtractTags(
            XElement objList)
        {
            var tags = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);
            // Tag entries only — skip the table elements themselves
            foreach (var elem in objList.Elements())
            {
                var tn = elem.Name.LocalName;
                // Name matching is substring-based and case-sensitive on the local name.
                if (!tn.Contains("PlcTag") || tn.Contains("Table")) continue;
                var attrList = elem.Element("AttributeList");
                if (attrList == null) continue;
                var name = attrList.Element("Name")?.Value?.Trim() ?? "";
                // Entries without a name can't be keyed, so they are dropped.
                if (string.IsNullOrEmpty(name)) continue;
                var addr = attrList.Element("LogicalAddress")?.Value?.Trim() ?? "";
                var type = attrList.Element("DataTypeName")?.Value?.Trim() ?? "";
                var comment = attrList.Descendants()
                    .Where(e => e.Name.LocalName == "MultiLanguageText")
                    .Select(e => e.Value?.Trim())
                    .FirstOrDefault(s => !string.IsNullOrEmpty(s));
                // Plain assignment overwrites, so with duplicate names (compared
                // case-insensitively) the last entry wins, unlike SafeToDictionary, where the
                // first wins.
                tags[name] = (addr, type, comment);
            }
            return tags;
        }

        // ═══ Watch & Force Table comparison ═══

        private static void CompareWatchEntries(XElement objA, XElement objB,
            List<XmlDifference> diffs)
        {
            var entriesA = ExtractWatchEntries(objA);
            var entriesB = ExtractWatchEntries(objB);

            foreach (var kvp in entriesA)
            {
                if (!entriesB.TryGetValue(kvp.Key, out var valB))
                {
                    diffs.Add(Diff(XmlDiffCategory.WatchEntry, XmlDiffType.Removed,
                        kvp.Key, kvp.Value, null));
                }
                else if (kvp.Value != valB)
                {
                    diffs.Add(Diff(XmlDiffCategory.WatchEntry, XmlDiffType.Changed,
                        kvp.Key, kvp.Value, valB));
                }
            }
            foreach (var kvp in entriesB.Where(k => !entriesA.ContainsKey(k.Key)))
            {
                diffs.Add(Diff(XmlDiffCategory.WatchEntry, XmlDiffType.Added,
                    kvp.Key, null, kvp.Value));
            }
        }

        private static Dictionary<string, string> ExtractWatchEntries(XElement objList)
        {
            // Entries are keyed by name, case-insensitively, and the value is the trimmed Address
            // text or an empty string; the address is the only thing compared.
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int idx = 0;
            foreach (var elem in objList.Elements())
            {
                var tn = elem.Name.LocalName;
                // Watch and force entries are gathered into the same map, so an entry of either
                // kind can match one of the other kind with the same name.
                if (!tn.Contains("WatchTableEntry") && !tn.Contains("ForceTableEntry")) continue;
                var attrList = elem.Element("AttributeList");
                // The Entry_ fallback applies only when AttributeList or Name is missing. idx
                // counts only matching entries, so the third matching entry without a name becomes
                // Entry_2. An empty Name element yields an empty key, not the fallback.
                string name = attrList?.Element("Name")?.Value?.Trim()
                    ?? $"Entry_{idx}";
                string addr = attrList?.Element("Address")?.Value?.Trim() ?? "";
                // A later entry with the same name overwrites an earlier one.
                entries[name] = addr;
                idx++;
            }
            return entries;
        }

        // ═══ Helpers ═══

        private static Dictionary<string, XElement> GetSections(XElement? interfaceElem)
        {
            // A missing Interface yields an empty map, which makes every section on the other side
            // count as added or removed.
            if (interfaceElem == null) return new Dictionary<string, XElement>();
            // Descendants rather than Elements means Section elements nested inside structured
            // members are collected too. Because the first name wins, a nested section enters the
            // map only under a name that no earlier section in document order has used.
            return SafeToDictionary(
                interfaceElem.Descendants().Where(e =>
                    e.Name.LocalName == "Section" && e.Attribute("Name") != null),
                e => e.Attribute("Name")!.Value);
        }

        /// <summary>ToDictionary that skips duplicate keys.</summary>
        private static Dictionary<string, T> SafeToDictionary<T>(
            IEnumerable<T> source, Func<T, string> keySelector)
        {
            // Keys are compared case-insensitively. On a duplicate the first item is kept and
            // later ones are ignored, so no exception is thrown.
            var dict = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in source)
            {
                var key = keySelector(item);
                if (!dict.ContainsKey(key))
                    dict[key] = item;
            }
            return dict;
        }

        private static IEnumerable<XElement> GetMembers(XElement section)
        {
            // Only direct children are returned; deeper sub-fields are reached through
            // GetNestedMembers.
            return section.Elements().Where(e => e.Name.LocalName == "Member");
        }

        private static string MemberName(XElement m)
        {
            return m.Attribute("Name")?.Value ?? "";
        }

        private static string MemberType(XElement m)
        {
            return m.Attribute("Datatype")?.Value ?? "";
        }

        private static List<XElement> GetCompileUnits(XElement objList)
        {
            // Only direct ObjectList children whose local name ends with CompileUnit count as
            // networks, and the suffix check is case-sensitive.
            return objList.Elements()
                .Where(e => e.Name.LocalName.EndsWith("CompileUnit"))
                .ToList();
        }

        private static string NetworkTitle(XElement network)
        {
            // The title is the first Text element under a MultilingualText whose CompositionName
            // is Title. The placeholder is used only when no such element exists, so an empty Text
            // gives an empty title, which phase 2 can still match.
            return network.Descendants()
                .Where(e => e.Name.LocalName == "MultilingualText" &&
                            e.Attribute("CompositionName")?.Value == "Title")
                .SelectMany(t => t.Descendants())
                .FirstOrDefault(e => e.Name.LocalName == "Text")?.Value?.Trim()
                ?? "(untitled)";
        }

        private static string HashSource(XElement network)
        {
            var source = network.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "NetworkSource");
            if (source == null) return string.Empty;

            // The digest gives a short fixed-size key for equality checks; networks with equal
            // hashes are treated as having equal logic.
            using var sha256 = SHA256.Create();
            // DisableFormatting serializes without added indentation, so the hash depends on the
            // element's content and attributes rather than on layout.
            var bytes = Encoding.UTF8.GetBytes(source.ToString(SaveOptions.DisableFormatting));
            return Convert.ToBase64String(sha256.ComputeHash(bytes));
        }

        private static XmlDifference Diff(XmlDiffCategory cat, XmlDiffType type,
            string label, string? old, string? @new)
        {
            return new XmlDifference
            {
                Category = cat,
                DiffType = type,
                Label = label,
                OldValue = old,
                NewValue = @new
            };
        }

        // ═══ Change Report Generation ═══

        /// <summary>
        /// Generates a structured text report from compare results.
        /// Modified blocks show their XML detail. Optional progress callback
        /// allows the caller to display progress for large projects.
        /// </summary>
        public static string GenerateChangeReport(
            IEnumerable<CompareResult> results,
            string projectA, string projectB,
            Action<string>? progress = null)
        {
            // results is enumerated once into a list and then split by status; an item with any
            // other status is counted in no section.
            var sb = new StringBuilder();
            var allItems = results.ToList();
            var added = allItems.Where(r => r.Status == CompareStatus.Added).ToList();
            var removed = allItems.Where(r => r.Status == CompareStatus.Removed).ToList();
            var modified = allItems.Where(r => r.Status == CompareStatus.Modified).ToList();
            int unchanged = allItems.Count(r => r.Status == CompareStatus.Unchanged);

            sb.AppendLine("════════════════════════════════════════════════════════════════");
            sb.AppendLine("  JalroLin — Change Report");
            // The timestamp uses local time.
            sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Project A: {projectA}");
            sb.AppendLine($"  Project B: {projectB}");
            sb.AppendLine("════════════════════════════════════════════════════════════════");
            sb.AppendLine();
            sb.AppendLine($"Summary: {added.Count} added, {removed.Count} removed, " +
                          $"{modified.Count} modified, {unchanged} unchanged");
            sb.AppendLine();

            if (added.Count > 0)
            {
                sb.AppendLine("═══ Added Items ═══════════════════════════════════════════════");
                foreach (var item in added)
                    sb.AppendLine($"  [+] {item.RelativePath}");
                sb.AppendLine();
            }

            if (removed.Count > 0)
            {
                sb.AppendLine("═══ Removed Items ═════════════════════════════════════════════");
                foreach (var item in removed)
                    sb.AppendLine($"  [-] {item.RelativePath}");
                sb.AppendLine();
            }

            if (modified.Count > 0)
            {
                sb.AppendLine("═══ Modified Items ════════════════════════════════════════════");
                sb.AppendLine();
                int idx = 0;
                foreach (var item in modified)
                {
                    idx++;
                    // progress is called before each modified item is compared, with a 1-based
                    // index, for example "Analyzing 3/12: Main".
                    progress?.Invoke($"Analyzing {idx}/{modified.Count}: {item.BlockName}");
                    sb.AppendLine($"── {item.RelativePath} ──────────────────────────────────────");

                    // Differences already stored on the item are reused; otherwise the two files
                    // are compared now.
                    var diffs = item.XmlDifferences
                        ?? CompareBlockFiles(item.FilePathA, item.FilePathB);
                    // Writing the list back onto the item means a later report over the same
                    // results skips reparsing. This changes the caller's objects.
                    item.XmlDifferences = diffs;

                    // An empty list arises when only volatile header fields, whitespace or other
                    // ignored parts differ, or when either file lacks a block element.
                    if (diffs.Count == 0)
                    {
                        sb.AppendLine("  (no semantic differences — timestamps or formatting only)");
                        sb.AppendLine();
                        continue;
                    }

                    // Entries are regrouped by category in a fixed print order, and each group
                    // keeps the order in which the entries were produced.
                    var headerDiffs = diffs.Where(d => d.Category == XmlDiffCategory.Header).ToList();
                    var ifaceDiffs = diffs.Where(d => d.Category == XmlDiffCategory.Interface).ToList();
                    var netDiffs = diffs.Where(d => d.Category == XmlDiffCategory.Network).ToList();
                    var tagDiffs = diffs.Where(d => d.Category == XmlDiffCategory.Tag).ToList();
                    var watchDiffs = diffs.Where(d => d.Category == XmlDiffCategory.WatchEntry).ToList();
                    var otherDiffs = diffs.Where(d => d.Category == XmlDiffCategory.Other).ToList();

                    if (headerDiffs.Count > 0)
                    {
                        sb.AppendLine("  Header:");
                        foreach (var d in headerDiffs)
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.DisplayText}");
                    }

                    if (ifaceDiffs.Count > 0)
                    {
                        sb.AppendLine("  Interface:");
                        foreach (var d in ifaceDiffs)
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.DisplayText}");
                    }

                    if (netDiffs.Count > 0)
                    {
                        sb.AppendLine("  Networks:");
                        foreach (var d in netDiffs)
                        {
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.DisplayText}");
                            if (!string.IsNullOrEmpty(d.Detail))
                            {
                                // Detail is indented line by line. Splitting on '\n' and trimming
                                // '\r' handles both LF and CRLF text.
                                foreach (var line in d.Detail.Split('\n'))
                                    sb.AppendLine($"      {line.TrimEnd('\r')}");
                            }
                        }
                    }

                    if (tagDiffs.Count > 0)
                    {
                        sb.AppendLine("  Tags:");
                        foreach (var d in tagDiffs)
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.Label}: {d.DisplayText}");
                    }

                    if (watchDiffs.Count > 0)
                    {
                        sb.AppendLine("  Watch Entries:");
                        foreach (var d in watchDiffs)
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.Label}: {d.DisplayText}");
                    }

                    if (otherDiffs.Count > 0)
                    {
                        sb.AppendLine("  Other:");
                        foreach (var d in otherDiffs)
                            sb.AppendLine($"    {d.DiffTypeSymbol} {d.DisplayText}");
                    }

                    sb.AppendLine();
                }
            }

            sb.AppendLine("═══ End of Report ═════════════════════════════════════════════");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a human-readable diff summary for a network that has
        /// changed between two projects. Shows what the rendered network
        /// looks like in each project.
        /// </summary>
        private static string BuildNetworkDetail(XElement netA, XElement netB,
            out string? detailA, out string? detailB)
        {
            // Both out values start as null and are assigned only after both renders succeed, so a
            // failure in either render leaves both null.
            detailA = null;
            detailB = null;
            try
            {
                var ruleA = XmlBlockRenderer.RenderCompileUnit(netA);
                var ruleB = XmlBlockRenderer.RenderCompileUnit(netB);
                detailA = ruleA;
                detailB = ruleB;

                // Phases 2 and 3 pair networks whose hashes differ, yet their rendered text can
                // still be equal. Such a pair is still reported as changed, with this note as its
                // detail.
                if (ruleA == ruleB)
                    return "(content identical after rendering)";

                var sb = new StringBuilder();
                sb.AppendLine("╔══ Project A ══════════════════════════════════════════════════════");
                sb.AppendLine(ruleA);
                sb.AppendLine();
                sb.AppendLine("╔══ Project B ══════════════════════════════════════════════════════");
                sb.AppendLine(ruleB);
                // TrimEnd drops the trailing newline, so the report prints no empty indented line
                // after the detail.
                return sb.ToString().TrimEnd();
            }
            catch
            {
                // Any rendering exception is swallowed here, so one network that fails to render
                // does not stop the comparison of the rest.
                return "(could not render network content)";
            }
        }
    }
}
