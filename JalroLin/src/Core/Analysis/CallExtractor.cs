/*
 * Turns call information in network XML into call records, matching every element by local name so
 * namespaces are ignored. Extract walks all CallInfo descendants of a block and keeps one entry
 * per BlockType/Target pair. ExtractSites chooses by the root element: an FlgNet has its actual
 * parameters resolved by following Wires from each call's slots to Access parts, while
 * StructuredText reads Parameter elements. Both paths build sites through NewSite and render
 * operands through AccessText. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalroLin.Core.Analysis
{
    /// <summary>
    /// Extrahiert Call-Sites (BlockType/Target/Instance) aus einem Block-
    /// bzw. Netzwerk-XElement.
    /// </summary>
    public static class CallExtractor
    {
        /// <summary>
        /// Aufgerufene Ziele eines Block-Elements, nach BlockType/Target
        /// (ohne Gross-/Kleinschreibung) dedupliziert.
        /// </summary>
        public static IReadOnlyList<BlockCall> Extract(XElement blockElement)
        {
            // Keys compare case-insensitively, so "FB/Motor" and "fb/MOTOR" count as one call, and
            // the first one seen is the one kept.
            var dedup = new Dictionary<string, BlockCall>(StringComparer.OrdinalIgnoreCase);
            if (blockElement == null)
                return new BlockCall[0];

            foreach (var ci in blockElement.Descendants()
                         .Where(e => e.Name.LocalName == "CallInfo"))
            {
                // A CallInfo with no BlockType is skipped here, whereas NewSite keeps such a call
                // and gives it an empty BlockType.
                var blockType = (string)ci.Attribute("BlockType") ?? "";
                if (blockType.Length == 0)
                    continue;

                // The instance name is the Name of the first Component at any depth under the
                // Instance child; it stays null if either element is missing.
                var instanceElement = ci.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                string instance = instanceElement?.Descendants()
                    .FirstOrDefault(c => c.Name.LocalName == "Component")?.Attribute("Name")?.Value;

                // The Name attribute is preferred; the instance name is only a fallback, and a
                // call with neither is dropped.
                string target = (string)ci.Attribute("Name");
                if (string.IsNullOrEmpty(target))
                    target = instance ?? "";

                if (target.Length == 0)
                    continue;

                // With BlockType "FB" and target "Motor" the key is "FB/Motor".
                var key = blockType + "/" + target;
                if (!dedup.ContainsKey(key))
                    dedup[key] = new BlockCall { Target = target, BlockType = blockType, Instance = instance };
            }

            return dedup.Values.ToList();
        }

        /// <summary>
        /// Call-Sites mit Argumenten. Dialektneutral: Zielkette &amp; BlockType aus
        /// CallInfo/BlockType bzw. Instance/Component; Aktualparameter aus den
        /// Slot↔Access-Wires (FLG) bzw. den Parameter-Elementen (SCL).
        /// </summary>
        public static IReadOnlyList<CallSite> ExtractSites(XElement networkSource)
        {
            var sites = new List<CallSite>();
            if (networkSource == null)
                return sites;

            if (networkSource.Name.LocalName == "FlgNet")
            {
                var parts = networkSource.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
                var wires = networkSource.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
                if (parts == null)
                    return sites;

                // Access parts are indexed by UId so wire ends can find their operand;
                // ToDictionary throws if two Access parts share a UId.
                var accessByUid = parts.Elements()
                    .Where(e => e.Name.LocalName == "Access")
                    .Where(a => a.Attribute("UId") != null)
                    .ToDictionary(a => (string)a.Attribute("UId"), a => a, StringComparer.Ordinal);

                // Only direct Call children of Parts are read; a Call without a CallInfo, or whose
                // CallInfo yields no target, is dropped.
                foreach (var call in parts.Elements().Where(e => e.Name.LocalName == "Call"))
                {
                    var ci = call.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                    if (ci == null)
                        continue;
                    var site = NewSite(ci);
                    if (site == null)
                        continue;

                    // Wire ends name the call by this UId; if it is missing, no wires are searched
                    // and every parameter's Actual stays null.
                    var cuid = (string)call.Attribute("UId");
                    foreach (var p in ci.Elements().Where(e => e.Name.LocalName == "Parameter"))
                    {
                        var name = (string)p.Attribute("Name");
                        string actual = null;
                        if (wires != null && cuid != null)
                        {
                            // All wires are scanned again for each parameter, so the cost grows
                            // with parameters times wires.
                            foreach (var wire in wires.Elements().Where(e => e.Name.LocalName == "Wire"))
                            {
                                var ends = wire.Elements().ToList();
                                // Slot-Ende des Aufrufs: <NameCon UId=.. Name=..>.
                                bool isSlotEnd(System.Xml.Linq.XElement x) =>
                                    x.Name.LocalName == "NameCon" && (string)x.Attribute("UId") == cuid
                                    && (string)x.Attribute("Name") == name;
                                // A wire counts only if one of its ends is the NameCon for this
                                // call's UId and this parameter's name.
                                if (!ends.Any(isSlotEnd))
                                    continue;

                                var ident = ends.FirstOrDefault(x => x.Name.LocalName == "IdentCon");
                                // An IdentCon end that points to a known Access part supplies the
                                // operand text, and the search stops there.
                                if (ident != null && accessByUid.TryGetValue((string)ident.Attribute("UId") ?? "", out var acc))
                                {
                                    actual = AccessText(acc);
                                    break;
                                }
                                // A wire that has only the slot end leaves Actual null.
                                if (ends.Count < 2)
                                    break;
                                // Powerrail => immer true; sonst berechneter Ausdruck.
                                actual = ends.Any(x => x.Name.LocalName == "Powerrail") ? "TRUE" : "<expr>";
                                // Only the first wire that matches is used for a parameter.
                                break;
                            }
                        }
                        // Each Parameter of the CallInfo is listed, in document order, even when
                        // no wire supplied a value.
                        site.Params.Add(new CallSiteParam
                        {
                            Name = name,
                            Section = (string)p.Attribute("Section"),
                            Actual = actual,
                        });
                    }
                    sites.Add(site);
                }
                return sites;
            }

            // Root elements other than FlgNet and StructuredText fall through and return an empty
            // list.
            if (networkSource.Name.LocalName == "StructuredText")
            {
                // Descendants includes nested CallInfo elements, so each call inside another
                // call's arguments becomes its own site.
                foreach (var ci in networkSource.Descendants().Where(e => e.Name.LocalName == "CallInfo"))
                {
                    var site = NewSite(ci);
                    if (site == null)
                        continue;
                    // Parameter: <Parameter ...>, innerhalb von <CallInfo> oder als
                    // direkte Geschwister danach, bis zum naechsten CallInfo.
                    var parent = ci.Parent;
                    IEnumerable<XElement> paramElements = ci.Elements().Where(e => e.Name.LocalName == "Parameter");
                    if (!paramElements.Any() && parent != null)
                    {
                        // If the CallInfo has no Parameter children, the following siblings are
                        // read up to the next CallInfo, so parameters are never given to the wrong
                        // call.
                        paramElements = ci.ElementsAfterSelf().TakeWhile(e => e.Name.LocalName != "CallInfo")
                                .Where(e => e.Name.LocalName == "Parameter");
                    }
                    foreach (var p in paramElements)
                    {
                        // The first Access anywhere inside the Parameter is the value; without
                        // one, Actual is null.
                        var val = p.Descendants().FirstOrDefault(e => e.Name.LocalName == "Access");
                        site.Params.Add(new CallSiteParam
                        {
                            Name = (string)p.Attribute("Name"),
                            Section = (string)p.Attribute("Section"),
                            Actual = val != null ? AccessText(val) : null,
                        });
                    }
                    sites.Add(site);
                }
            }

            return sites;
        }

        /// <summary>
        /// The target is the Name attribute, or else the instance component name; null means the
        /// caller skips the call.
        /// </summary>
        private static CallSite NewSite(XElement ci)
        {
            var instanceElement = ci.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
            string instance = instanceElement?.Descendants()
                .FirstOrDefault(c => c.Name.LocalName == "Component")?.Attribute("Name")?.Value;
            string target = (string)ci.Attribute("Name");
            if (string.IsNullOrEmpty(target))
                target = instance;
            if (string.IsNullOrEmpty(target))
                return null;
            return new CallSite
            {
                Target = target,
                BlockType = (string)ci.Attribute("BlockType") ?? "",
                Instance = instance,
            };
        }

        /// <summary>
        /// Operandentext eines &lt;Access&gt;: Konstante, Symbol (lokal mit
        /// #-Praefix) oder "&lt;expr&gt;".
        /// </summary>
        private static string AccessText(XElement acc)
        {
            // A Constant with no Symbol sibling yields its Name attribute, or else its trimmed
            // ConstantValue text, or null if it has neither.
            var constEl = acc.Elements().FirstOrDefault(e => e.Name.LocalName == "Constant");
            if (constEl != null)
            {
                var hasSymbol = acc.Elements().Any(e => e.Name.LocalName == "Symbol");
                if (!hasSymbol)
                {
                    var typed = (string)constEl.Attribute("Name");
                    if (typed == null)
                    {
                        var cv = constEl.Elements().FirstOrDefault(e => e.Name.LocalName == "ConstantValue");
                        if (cv == null)
                            return null;
                        typed = cv.Value?.Trim();
                    }
                    return typed;
                }
            }
            // Komponenten eines Symbolausdrucks: nur die direkt unter einem Kind
            // des Access liegenden, keine tiefer verschachtelten.
            var nodes = acc.Descendants()
                .Where(e => e.Name.LocalName == "Component" && e.Parent?.Parent == acc)
                .Select(c => (string)c.Attribute("Name"))
                .Where(n => n != null)
                .ToList();
            // This also covers a Constant that sits next to a Symbol, since that case falls
            // through to here.
            if (nodes.Count == 0)
                return "<expr>";
            // Lokaler Scope (z. B. "LocalVariable") => #-Praefix.
            var scope = (string)acc.Attribute("Scope") ?? "";
            var expr = string.Join(".", nodes);
            // Any Scope that contains "Local", ignoring case, adds the prefix: "LocalVariable"
            // with "Motor.Speed" gives "#Motor.Speed".
            return scope.IndexOf("Local", StringComparison.OrdinalIgnoreCase) >= 0
                ? "#" + expr
                : expr;
        }
    }
}
