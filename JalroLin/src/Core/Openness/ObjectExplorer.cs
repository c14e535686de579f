using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// Navigates a TIA project the way the Openness API is built: as a tree of typed objects
    /// (<see cref="IObjectNode"/>) connected by compositions and links. <c>browse</c> lists a
    /// level; <c>get</c>/<c>set</c> read and write attributes (bounded by the access you read off
    /// the API — <em>ReadWrite</em>, <em>ReadOnly</em>, <em>WriteOnly</em>); <c>invoke</c> calls
    /// the actions the node exposes.
    /// </summary>
    public sealed class ObjectExplorer
    {
        /// <summary>
        /// How deep <c>browse</c> goes. Deliberately modest: nested objects are expressible as
        /// path segments, so going deeper in one call only repeats what the next call retypes.
        /// </summary>
        public const int MaxDepth = 3;

        /// <summary>
        /// Actions that read without changing anything.
        /// </summary>
        public static readonly string[] ReadOnlyActions = { "GetAttributes" };

        /// <summary>
        /// What one path means: the node, and — when the path ends on a composition, unindexed —
        /// the composition too.
        /// </summary>
        public sealed class Resolved
        {
            public IObjectNode Node;
            public INodeComposition Composition;
            public string CompositionName;
            public ObjectPath Path;
            public ObjectPath OwnerPath;
        }

        public ObjectExplorer(IObjectModel model)
        {
            _model = model ?? throw new ArgumentNullException("model");
        }
        private readonly IObjectModel _model;

        /// <summary>Per-call budget of reads spent on path reconstruction.</summary>
        private int _pathBudget;
        private readonly Dictionary<PathRoot, IReadOnlyList<SoftwareTarget>> _targets =
            new Dictionary<PathRoot, IReadOnlyList<SoftwareTarget>>();

        /// <summary>Items considered for disambiguation and just listed when there are many; the
        /// rest are counted, never walked.</summary>
        public int NameLimit { get; set; } = 50;

        /// <summary>At depth 2 only the first N listed items are described.</summary>
        public int NestedChildLimit { get; set; } = 20;

        /// <summary>Default/maximum items listed per composition.</summary>
        public int ListLimit { get; set; } = 500;

        /// <summary>Path reconstruction reads parents' compositions; this bounds one call's share
        /// so a result nobody addresses cannot cost an unbounded number of reads.</summary>
        public int PathScanBudget { get; set; } = 5000;

        /// <summary>Whether an action only reads.</summary>
        public static bool IsReadOnlyAction(string action) =>
            Array.IndexOf(ReadOnlyActions, action ?? "") >= 0;

        /// <summary>List a level: <paramref name="depth"/> 0 is the node itself, 1 its members.</summary>
        public JObject Browse(string path, int depth = 1)
        {
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException("browse takes an object path; use get for '@" + parsed.Attribute + "'.");
            // Depth is clamped to 0..MaxDepth: -1 becomes 0, 7 becomes 3.
            depth = Math.Max(0, Math.Min(MaxDepth, depth));

            var resolved = Resolve(parsed);
            // A path ending on an unindexed composition lists its children instead of describing
            // an object.
            if (resolved.Composition != null)
                return ListComposition(resolved);

            // A fresh set per call: already_listed only marks repeats within this one answer.
            return Describe(resolved.Node, resolved.Path, depth, new HashSet<object>(), withAttributes: true);
        }

        /// <summary>Read an attribute; one that cannot be read is reported as such.</summary>
        public JObject Get(string path, string attribute = null)
        {
            // The budget is refilled at the start of each Get, Set and Invoke. All path
            // reconstructions within one call then share PathScanBudget reads.
            _pathBudget = PathScanBudget;
            var (resolved, name) = ResolveAttributeTarget(path, attribute);
            var info = resolved.Node.GetAttributeInfos().FirstOrDefault(i => i.Name == name);
            var result = Header(resolved.Node, resolved.Path);
            result["attribute"] = name;
            if (info != null)
            {
                result["access"] = info.Access;
                result["types"] = TypeNames(info.SupportedTypes);
                if (!info.CanRead)
                {
                    result["readable"] = false;
                    return result;
                }
            }
            object value;
            try { value = resolved.Node.GetAttribute(name); }
            catch (Exception ex) when (info == null)
            {
                throw new ExplorerException(NoSuchAttribute(resolved.Node, resolved.Path, name) + " (Openness: " + ex.Message + ")");
            }
            result["value"] = OpennessValues.ToJson(value, _model.Wrap, PathOf, 0);
            return result;
        }

        /// <summary>Assign an attribute. <paramref name="value"/> is given in the JSON shape
        /// <c>get</c> returns, converted along the attribute's <em>SupportedTypes</em>; the result
        /// reports what was written.</summary>
        public JObject Set(string path, string attribute, JToken value)
        {
            _pathBudget = PathScanBudget;
            var (resolved, name) = ResolveAttributeTarget(path, attribute);
            var info = resolved.Node.GetAttributeInfos().FirstOrDefault(i => i.Name == name)
                ?? throw new ExplorerException(NoSuchAttribute(resolved.Node, resolved.Path, name));
            if (!info.CanWrite)
                throw new ExplorerException("'" + name + "' on " + resolved.Node.TypeName + " is " + info.Access + ": it cannot be written.");

            // The value is converted before anything is read or written. A value that does not fit
            // any supported type fails without touching the object.
            var argument = OpennessValues.FromJson(value, info.SupportedTypes, ResolveObject, "value for '" + name + "'");
            var result = Header(resolved.Node, resolved.Path);
            result["attribute"] = name;
            result["types"] = TypeNames(info.SupportedTypes);
            // "before" and "after" are read only when the attribute is readable. TryRead turns a
            // failing read into an error entry, so the write result is still returned.
            if (info.CanRead)
                result["before"] = TryRead(resolved.Node, name);

            // A value read back as "after" can differ from "written", which shows what the API
            // actually kept.
            resolved.Node.SetAttribute(name, argument);

            result["written"] = OpennessValues.ToJson(argument, _model.Wrap, PathOf, 0);
            if (info.CanRead)
                result["after"] = TryRead(resolved.Node, name);
            return result;
        }

        /// <summary>Call an action the node exposes. <c>GetAttributes</c> is answered here; any
        /// other action is matched by its argument count and invoked on the live object.</summary>
        public JObject Invoke(string path, string action, JToken args)
        {
            _pathBudget = PathScanBudget;
            if (!ObjectPath.IsIdentifier(action))
                throw new ExplorerException("'" + action + "' is not an action name.");
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException("invoke takes an object path without '@" + parsed.Attribute + "'.");
            var resolved = Resolve(parsed);
            if (resolved.Composition != null)
                throw new ExplorerException(CompositionNotObject(resolved));
            var node = resolved.Node;

            var result = Header(node, resolved.Path);
            result["action"] = action;
            // GetAttributes is answered here before the node's actions are searched. It therefore
            // works even when the node does not list it as an action.
            if (action == "GetAttributes") return GetAttributes(resolved, args, result);

            var overloads = node.GetActions().Where(a => a.Name == action).ToList();
            if (overloads.Count == 0)
            {
                var offered = node.GetActions();
                throw new ExplorerException(
                    $"{node.TypeName} at '{resolved.Path}' has no action '{action}'. " +
                    (offered.Count == 0 ? "It offers none." :
                        "Actions: " + string.Join(", ", offered.Select(Signature).Distinct())));
            }

            // A null token counts as no arguments. Any scalar is refused, because it gives neither
            // a position nor a parameter name.
            if (args != null && args.Type != JTokenType.Array && args.Type != JTokenType.Object && args.Type != JTokenType.Null)
                throw new ExplorerException("args must be a JSON array (positional) or object (by parameter name).");
            // Null or any non-array, non-object token gives 0, which selects parameterless
            // overloads.
            var given = args is JArray arr ? arr.Count : (args as JObject)?.Count ?? 0;

            var messages = new List<string>();
            // Only overloads with exactly the given number of arguments are tried, in API order.
            // The first one whose arguments all convert is invoked. Conversion failures of the
            // others are collected so that the final error explains every near miss.
            foreach (var overload in overloads.Where(o => o.Parameters.Count == given))
            {
                List<KeyValuePair<Type, object>> contract;
                try { contract = Arguments(overload, args); }
                catch (ExplorerException ex) { messages.Add(Signature(overload) + ": " + ex.Message); continue; }

                var returned = node.Invoke(action, contract);
                result["parameters"] = new JArray(overload.Parameters.Select(p => new JObject
                    { ["name"] = p.Name, ["type"] = p.Type?.FullName }));
                result["result"] = OpennessValues.ToJson(returned, _model.Wrap, PathOf, 0);
                return result;
            }
            throw new ExplorerException($"no '{action}' overload takes these {given} argument(s). " +
                "Overloads: " + string.Join(", ", overloads.Select(Signature)) +
                (messages.Count > 0 ? ". " + string.Join("; ", messages) : ""));
        }

        // ----- path resolution ----------------------------------------------------------------

        /// <summary>
        /// Resolve a path segment by segment. A plain segment must name a composition or a link
        /// among the node's own members; a composition without an index is the container itself
        /// (browse/get-composition), with an index it is one child. Nothing is guessed, and any
        /// miss is reported as what the level offers instead.
        /// </summary>
        public Resolved Resolve(ObjectPath path)
        {
            IObjectNode node = RootOf(path);
            var walked = RootPath(path);
            for (int i = 0; i < path.Segments.Count; i++)
            {
                var seg = path.Segments[i];
                bool last = i == path.Segments.Count - 1;

                // Compositions are checked before links. A member name that is both is therefore
                // always resolved as a composition.
                if (node.GetCompositionNames().Contains(seg.Name))
                {
                    var comp = node.GetComposition(seg.Name)
                        ?? throw new ExplorerException($"composition '{seg.Name}' of {node.TypeName} at '{walked}' could not be read.");
                    if (!seg.HasIndexer)
                    {
                        // Only the final segment may stop on an unindexed composition. This is the
                        // container itself, which Browse lists and Get, Set and Invoke refuse.
                        if (last)
                            return new Resolved { Node = node, Composition = comp, CompositionName = seg.Name, Path = walked.Append(seg), OwnerPath = walked };
                        throw new ExplorerException(
                            $"'{seg.Name}' (column {seg.Column}) is a composition: pick one child with {seg.Name}[\"name\"] or {seg.Name}[0] before continuing.");
                    }
                    node = Pick(comp, seg, walked);
                    walked = walked.Append(seg);
                }
                else if (node.GetLinks().FirstOrDefault(l => l.Name == seg.Name) != null)
                {
                    if (seg.HasIndexer)
                        throw new ExplorerException($"'{seg.Name}' (column {seg.Column}) is a single object, not a composition: drop the [ ].");
                    node = node.GetLink(seg.Name)
                        ?? throw new ExplorerException($"'{seg.Name}' of {node.TypeName} at '{walked}' is empty (null).");
                    walked = walked.Append(seg);
                }
                else
                    throw new ExplorerException(NoSuchStep(node, walked, seg));
            }
            return new Resolved { Node = node, Path = walked };
        }

        /// <summary>The node a path starts from: the project, or the PLC or HMI it names.</summary>
        private IObjectNode RootOf(ObjectPath path)
        {
            if (path.Root == PathRoot.Project) return _model.Project;
            return ResolveTarget(path.Root, path.Target).Node;
        }

        /// <summary>The root part of a path alone: empty for the project, else the
        /// <c>plc:</c>/<c>hmi:</c> prefix with its target name.</summary>
        private static ObjectPath RootPath(ObjectPath path)
        {
            // The project root has an empty path. A target name is quoted, so names with spaces or
            // punctuation re-parse. An omitted name yields the bare prefix, meaning the only
            // target of that kind.
            if (path.Root == PathRoot.Project) return ObjectPath.Parse("");
            string prefix = path.Root == PathRoot.Plc ? "plc:" : "hmi:";
            return ObjectPath.Parse(prefix + (path.Target == null ? "" : ObjectPath.Quote(path.Target)));
        }

        /// <summary>
        /// Which PLC or HMI a path names, by its software or device name — '<c>CPU 1516</c>',
        /// '<c>HMI_RT_1</c>' — exactly first, then case-insensitively. Omit the name when there is
        /// exactly one; a second one with the same name needs the device name instead.
        /// </summary>
        public SoftwareTarget ResolveTarget(PathRoot kind, string name)
        {
            var all = Targets(kind);
            string kindName = kind == PathRoot.Plc ? "PLC" : "HMI";
            string available = all.Count == 0 ? "none" :
                string.Join(", ", all.Select(t => t.Name + (t.Device != null && t.Device != t.Name ? " (device " + t.Device + ")" : "")));
            if (string.IsNullOrEmpty(name))
            {
                if (all.Count == 1) return all[0];
                throw new ExplorerException(all.Count == 0 ? $"The project has no {kindName}."
                    : $"The project has {all.Count} {kindName}s — name one ({kind.ToString().ToLowerInvariant()}:<name>): {available}.");
            }
            StringComparison[] comparisons = { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase };
            Func<SoftwareTarget, string>[] names = { t => t.Name, t => t.Device };
            // Four lookups in order: exact software name, exact device name, caseless software
            // name, caseless device name. The first lookup with exactly one hit wins. A lookup
            // with several hits throws at once rather than falling through to a looser one.
            foreach (var cmp in comparisons)
                foreach (var key in names)
                {
                    var hits = all.Where(t => string.Equals(key(t), name, cmp)).ToList();
                    if (hits.Count == 1) return hits[0];
                    if (hits.Count > 1)
                        throw new ExplorerException($"'{name}' matches {hits.Count} {kindName}s: " +
                            string.Join(", ", hits.Select(h => h.Name + " (device " + h.Device + ")")) + ".");
                }
            throw new ExplorerException($"No {kindName} named '{name}'. {kindName}s in this project: {available}.");
        }

        private IReadOnlyList<SoftwareTarget> Targets(PathRoot kind)
        {
            if (!_targets.TryGetValue(kind, out var all))
                _targets[kind] = all = _model.Targets(kind) ?? new SoftwareTarget[0];
            return all;
        }

        /// <summary>
        /// Which child a name or position means, where TIA holds exactly one child by that name
        /// (names need not be unique). [0] is the first the API lists.
        /// </summary>
        private IObjectNode Pick(INodeComposition comp, PathSegment seg, ObjectPath walked)
        {
            if (seg.Index.HasValue)
            {
                // Positions are found by walking the items, so after the loop index equals the
                // item count. With 3 items and [5], the message reads "there are 3 item(s) …
                // (0..2)". With no items the range still shows 0..0.
                int index = 0;
                foreach (var item in comp.Items())
                    if (index++ == seg.Index.Value) return item;
                throw new ExplorerException(
                    $"{seg.Name}[{seg.Index}] at '{walked}': there are {index} item(s); positions are 0-based (0..{Math.Max(0, index - 1)}).");
            }

            // The composition's own lookup is tried first. Display names are compared only when it
            // finds nothing: first exactly, then caseless. A caseless match is taken only when it
            // is the single one.
            var exact = comp.Find(seg.Key);
            if (exact != null) return exact;

            var items = comp.Items().ToList();
            var sameName = items.Where(n => n.DisplayName == seg.Key).ToList();
            if (sameName.Count == 1) return sameName[0];
            if (sameName.Count > 1)
                throw new ExplorerException(
                    $"{sameName.Count} items named \"{seg.Key}\" in {seg.Name} at '{walked}': use a position, e.g. {seg.Name}[{items.IndexOf(sameName[0])}].");

            var caseless = items.Where(n => string.Equals(n.DisplayName, seg.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (caseless.Count == 1) return caseless[0];

            // At most NameLimit names are quoted, and an ellipsis marks that more exist. The item
            // count in the message is still the full count.
            var names = items.Select(n => n.DisplayName ?? "(unnamed)").Take(NameLimit).ToList();
            throw new ExplorerException(
                $"No item named \"{seg.Key}\" in {seg.Name} at '{walked}' ({items.Count} item(s)" +
                (names.Count > 0 ? ": " + string.Join(", ", names) + (items.Count > names.Count ? ", …" : "") : "") + ").");
        }

        /// <summary>
        /// The node and attribute a get/set addresses, from the path's <c>@Name</c> ending or a
        /// separate <c>attribute</c>. One must be present, and they must agree.
        /// </summary>
        private (Resolved resolved, string attribute) ResolveAttributeTarget(string path, string attribute)
        {
            var target = ParsePath(path);
            // The two forms may both be given only when they name the same attribute.
            if (target.Attribute != null && !string.IsNullOrEmpty(attribute) && target.Attribute != attribute)
                throw new ExplorerException("two attributes given: '@" + target.Attribute + "' in the path and '" + attribute + "'. Use one.");
            var name = target.Attribute ?? attribute;
            if (string.IsNullOrEmpty(name))
                throw new ExplorerException("no attribute: pass one, or end the path with @Name.");
            if (!ObjectPath.IsIdentifier(name))
                throw new ExplorerException("'" + name + "' is not an attribute name.");
            // The attribute is stripped before resolving, so the path must name an object, not a
            // composition.
            var resolved = Resolve(target.WithoutAttribute());
            if (resolved.Composition != null)
                throw new ExplorerException(CompositionNotObject(resolved));
            return (resolved, name);
        }

        /// <summary>A path's target as the API object it names, for a value or an action
        /// argument.</summary>
        private object ResolveObject(string path)
        {
            var node = ResolveNode(path);
            // Arguments and values carry the underlying API object, not the wrapper node.
            return node.Identity;
        }

        /// <summary>A path's target as a node; a path ending on a composition is refused.</summary>
        private IObjectNode ResolveNode(string path)
        {
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException("an object reference cannot end with '@" + parsed.Attribute + "'.");
            var resolved = Resolve(parsed);
            if (resolved.Composition != null)
                throw new ExplorerException(CompositionNotObject(resolved));
            return resolved.Node;
        }

        private static ObjectPath ParsePath(string path)
        {
            try { return ObjectPath.Parse(path); }
            catch (ObjectPathException ex) { throw new ExplorerException(ex.Message); }
        }

        // ----- browse -------------------------------------------------------------------------

        /// <summary>One level of an object: its attributes, compositions and links, and deeper
        /// levels down to <paramref name="depth"/>. <paramref name="seen"/> de-duplicates nodes
        /// reached twice; a repeated node is listed by its header only, without its children.</summary>
        private JObject Describe(IObjectNode node, ObjectPath path, int depth, HashSet<object> seen, bool withAttributes)
        {
            var json = Header(node, path);
            // Nodes reached twice are deduplicated through Identity. A node whose Identity is null
            // is never recorded, so it is described every time it is reached.
            if (node.Identity != null && !seen.Add(node.Identity))
            {
                json["already_listed"] = true;
                return json;
            }

            if (withAttributes)
            {
                var attributes = new JArray();
                foreach (var info in SafeList(node.GetAttributeInfos).OrderBy(i => i.Name, StringComparer.Ordinal))
                {
                    var entry = new JObject { ["name"] = info.Name, ["access"] = info.Access, ["types"] = TypeNames(info.SupportedTypes) };
                    // Values are inlined only when every supported type is simple. Path
                    // reconstruction is passed as null here, so a Browse never spends reads
                    // rebuilding paths. An attribute whose read throws keeps its entry, carrying
                    // the error.
                    if (info.CanRead && info.SupportedTypes.Count > 0 && info.SupportedTypes.All(OpennessValues.IsSimple))
                    {
                        try { entry["value"] = OpennessValues.ToJson(node.GetAttribute(info.Name), _model.Wrap, null, 0); }
                        catch (Exception ex) { entry["error"] = ex.Message; }
                    }
                    else if (info.CanRead)
                    {
                        entry["value_omitted"] = "not a simple type: use get";
                    }
                    attributes.Add(entry);
                }
                json["attributes"] = attributes;
            }

            var compositions = new JArray();
            foreach (var name in SafeList(node.GetCompositionNames))
            {
                var entry = new JObject { ["name"] = name };
                INodeComposition comp;
                try { comp = node.GetComposition(name); }
                catch (Exception ex) { entry["error"] = ex.Message; compositions.Add(entry); continue; }
                if (comp == null) { entry["error"] = "could not be read"; compositions.Add(entry); continue; }

                if (depth == 0)
                {
                    entry["count"] = comp.Count;
                    compositions.Add(entry);
                    continue;
                }

                var kept = new List<IObjectNode>();
                int counted = 0;
                try
                {
                    foreach (var item in comp.Items())
                    {
                        if (counted < NameLimit) kept.Add(item);
                        counted++;
                        // The loop stops early only when the composition reports its Count,
                        // because that Count can then be reported. When Count is null, every item
                        // is walked just to count them. With NameLimit 50 and 120 items, a known
                        // Count stops the loop after 50; a null Count walks all 120 and reports
                        // 120.
                        if (counted >= NameLimit && comp.Count != null) break;
                    }
                }
                catch (Exception ex) { entry["error"] = ex.Message; }

                // The reported count prefers the composition's own Count. Otherwise it is the
                // number actually enumerated, which stops short if enumeration threw.
                entry["count"] = comp.Count ?? counted;
                var dupes = Duplicates(kept);
                var items = new JArray();
                var children = new JArray();
                for (int i = 0; i < kept.Count; i++)
                {
                    var child = kept[i];
                    var childPath = path.Append(ChildSegment(name, child, i, dupes));
                    items.Add(new JObject { ["name"] = child.DisplayName, ["path"] = childPath.ToString() });
                    // At depth 2 or more, only the first NestedChildLimit items are described
                    // further, one level shallower and without attributes. All kept items are
                    // still listed by name and path.
                    if (depth >= 2 && i < NestedChildLimit)
                        children.Add(Describe(child, childPath, depth - 1, seen, withAttributes: false));
                }
                entry["items"] = items;
                // "more" appears whenever the real count exceeds what was kept. It points at
                // browsing the composition itself, which lists up to ListLimit.
                if ((comp.Count ?? counted) > kept.Count)
                    entry["more"] = $"browse {path.Append(new PathSegment(name))} to list up to {ListLimit}";
                if (depth >= 2) entry["children"] = children;
                compositions.Add(entry);
            }
            json["compositions"] = compositions;

            json["links"] = new JArray(SafeList(node.GetLinks).Select(l =>
                new JObject { ["name"] = l.Name, ["type"] = l.TypeName, ["path"] = path.Append(new PathSegment(l.Name)).ToString() }));

            json["actions"] = new JArray(SafeList(node.GetActions).Select(ActionJson));
            return json;
        }

        /// <summary>The children of a composition, under its name.</summary>
        private JObject ListComposition(Resolved r)
        {
            var kept = new List<IObjectNode>();
            int counted = 0;
            foreach (var item in r.Composition.Items())
            {
                if (counted < ListLimit) kept.Add(item);
                counted++;
                // Same rule as in Describe, with ListLimit. Reading stops once ListLimit items are
                // kept, but only when Count is known. Otherwise the remaining items are still
                // enumerated so that "count" is exact.
                if (counted >= ListLimit && r.Composition.Count != null) break;
            }
            var dupes = Duplicates(kept);
            var items = new JArray();
            for (int i = 0; i < kept.Count; i++)
                items.Add(new JObject
                {
                    ["index"] = i,
                    ["name"] = kept[i].DisplayName, ["type"] = kept[i].TypeName,
                    ["path"] = r.OwnerPath.Append(ChildSegment(r.CompositionName, kept[i], i, dupes)).ToString()
                });
            var result = new JObject
            {
                ["path"] = r.Path.ToString(), ["kind"] = "composition",
                ["owner_type"] = r.Node.TypeName, ["count"] = r.Composition.Count ?? counted,
                ["items"] = items
            };
            if ((r.Composition.Count ?? counted) > kept.Count) result["truncated_at"] = ListLimit;
            return result;
        }

        // ----- actions ------------------------------------------------------------------------

        /// <summary>Entry point for <c>GetAttributes(params string[])</c>: read the named
        /// attributes (all readable ones, when none are named) off the live object.</summary>
        private JObject GetAttributes(Resolved r, JToken args, JObject result)
        {
            var declared = r.Node.GetAttributeInfos();
            List<string> names;
            // No names, null, or an empty array means every readable attribute, sorted by ordinal
            // name. Only an array consisting entirely of strings is accepted as a selection.
            if (args == null || args.Type == JTokenType.Null || (args is JArray empty && empty.Count == 0))
                names = declared.Where(i => i.CanRead).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            else if (args is JArray given && given.All(t => t.Type == JTokenType.String))
                names = given.Select(t => (string)t).ToList();
            else
                throw new ExplorerException("GetAttributes takes a JSON array of attribute names (or nothing for all readable ones).");

            var values = new JObject();
            foreach (var name in names)
            {
                var info = declared.FirstOrDefault(i => i.Name == name);
                // Unknown or unreadable names are reported per entry, not thrown, so the other
                // requested values are still returned.
                if (info == null) { values[name] = new JObject { ["error"] = "no such attribute" }; continue; }
                if (!info.CanRead) { values[name] = new JObject { ["error"] = "not readable (" + info.Access + ")" }; continue; }
                values[name] = TryRead(r.Node, name);
            }
            result["result"] = values;
            return result;
        }

        // ----- path reconstruction ------------------------------------------------------------

        /// <summary>
        /// A path from the project to a node, or <c>null</c>. Found by climbing parents until a
        /// node the path can start from — the project root, or a PLC or HMI software target —
        /// naming each step within its parent, at most 24 steps and within the call's budget.
        /// </summary>
        private string PathOf(IObjectNode node)
        {
            if (_pathBudget <= 0) return null;
            var reversed = new List<PathSegment>();
            IObjectNode current = node;
            // The climb is capped at 24 parents. It also ends, with null, at a node without a
            // parent that is neither a target nor the project.
            for (int climbed = 0; current != null && climbed < 24; climbed++)
            {
                // A PLC or HMI target is checked before the project. A node under a target
                // therefore gets a plc:/hmi: path rather than one spelt out from the project.
                var shortcut = ShortcutFor(current);
                if (shortcut != null)
                    return Join(shortcut, reversed);
                if (Same(current, _model.Project))
                    return Join(ObjectPath.Parse(""), reversed);

                var parent = current.Parent;
                if (parent == null) return null;
                var segment = SegmentWithin(parent, current, ref _pathBudget);
                if (segment == null) return null;     // not found or over budget: better no path than a wrong one
                reversed.Insert(0, segment);
                current = parent;
            }
            return null;
        }

        /// <summary>
        /// Whether the SW container <paramref name="node"/> is itself a PLC or HMI, returned as
        /// the <c>plc:</c>/<c>hmi:</c> shortcut a path to it can start from.
        /// </summary>
        private ObjectPath ShortcutFor(IObjectNode node)
        {
            foreach (var root in new[] { PathRoot.Plc, PathRoot.Hmi })
            {
                IReadOnlyList<SoftwareTarget> all;
                try { all = Targets(root); }
                catch { continue; }
                var t = all.FirstOrDefault(x => Same(x.Node, node));
                // A target list that fails to load is skipped, so the other kind can still supply
                // a shortcut.
                if (t == null) continue;
                string kind = root == PathRoot.Plc ? "plc:" : "hmi:";
                // The software name is used only when no other target of this kind shares it.
                // Otherwise the device name is used, because ResolveTarget throws when a name
                // matches several targets.
                string target = t.Name != null &&
                                all.Count(x => x.Name == t.Name) == 1
                    ? t.Name : (t.Device ?? t.Name ?? "");
                return ObjectPath.Parse(kind + ObjectPath.Quote(target));
            }
            return null;
        }

        /// <summary>A segment naming <paramref name="child"/> within <paramref name="parent"/>:
        /// by name when it is the only child of that name, by position otherwise. <c>null</c>
        /// when the child cannot be found.</summary>
        private PathSegment SegmentWithin(IObjectNode parent, IObjectNode child, ref int budget)
        {
            foreach (var composition in SafeList(parent.GetCompositionNames))
            {
                INodeComposition comp;
                try { comp = parent.GetComposition(composition); }
                catch { continue; }
                if (comp == null) continue;

                var kept = new List<IObjectNode>();
                int at = -1;
                try
                {
                    foreach (var item in comp.Items())
                    {
                        // Counts every item read, not only the match: the budget bounds the call.
                        if (--budget < 0) return null;
                        if (at < 0 && Same(item, child)) at = kept.Count;
                        kept.Add(item);
                    }
                }
                catch { continue; }
                if (at < 0) continue;

                var name = kept[at].DisplayName;
                // A name counts as unique only among all items of this composition. This is the
                // same rule by which Pick resolves a name, so the segment leads back to this
                // child. Unnamed or shared names fall back to the position.
                bool unique = !string.IsNullOrEmpty(name) && kept.Count(i => i.DisplayName == name) == 1;
                return unique ? new PathSegment(composition, name) : new PathSegment(composition, index: at);
            }
            foreach (var link in SafeList(parent.GetLinks))
            {
                // Each link read costs one unit of the same budget as composition items.
                if (--budget < 0) return null;
                IObjectNode target;
                try { target = parent.GetLink(link.Name); } catch { continue; }
                if (target != null && Same(target, child))
                    return new PathSegment(link.Name);
            }
            return null;
        }

        private static string Join(ObjectPath root, List<PathSegment> segments)
        {
            var path = root;
            foreach (var s in segments) path = path.Append(s);
            return path.ToString();
        }

        /// <summary>Whether two handles are the same object: same instance, or same identity —
        /// a node wrapped again from a later read is a different .NET object holding the same
        /// API object.</summary>
        private static bool Same(IObjectNode a, IObjectNode b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            // Two handles with null Identity are equal only when they are the same instance.
            return a.Identity != null && a.Identity.Equals(b.Identity);
        }

        // ----- shared machinery ---------------------------------------------------------------

        private JToken TryRead(IObjectNode node, string name)
        {
            try { return OpennessValues.ToJson(node.GetAttribute(name), _model.Wrap, PathOf, 0); }
            catch (Exception ex) { return new JObject { ["error"] = ex.Message }; }
        }

        /// <summary>The overload's parameter contract, with JSON lifted to the API types; error
        /// with the one mistake the caller can make.</summary>
        private List<KeyValuePair<Type, object>> Arguments(NodeActionInfo action, JToken args)
        {
            var contract = new List<KeyValuePair<Type, object>>();
            if (args is JObject named)
            {
                // Any property that names no parameter is refused before conversion starts. A
                // misspelt name then fails with its own message rather than as a missing
                // parameter.
                var unknown = named.Properties().Select(p => p.Name).Where(n => action.Parameters.All(x => x.Name != n)).ToList();
                if (unknown.Count > 0) throw new ExplorerException("unknown parameter(s) " + string.Join(", ", unknown));
            }
            for (int i = 0; i < action.Parameters.Count; i++)
            {
                var parameter = action.Parameters[i];
                // For an array, indexing by i cannot run past its end: only overloads whose
                // parameter count equals the array length reach this point. For an object, unknown
                // names were already rejected, so a null token here means a parameter was left
                // out.
                var token = args is JArray positional ? positional[i] : ((JObject)args)[parameter.Name];
                if (token == null)
                    throw new ExplorerException("missing parameter '" + parameter.Name + "'");
                var value = OpennessValues.FromJson(token, new[] { parameter.Type }, ResolveObject, "parameter '" + parameter.Name + "'");
                contract.Add(new KeyValuePair<Type, object>(parameter.Type, value));
            }
            return contract;
        }

        // ----- small shared helpers -----------------------------------------------------------

        private static JObject Header(IObjectNode node, ObjectPath path)
        {
            var header = new JObject { ["path"] = path.ToString(), ["type"] = node.TypeName };
            if (node.DisplayName != null) header["name"] = node.DisplayName;
            return header;
        }

        private static JArray TypeNames(IReadOnlyList<Type> types) =>
            new JArray(types.Select(t => t?.FullName ?? "?").ToArray());

        private static JObject ActionJson(NodeActionInfo a) => new JObject
        {
            ["name"] = a.Name,
            ["parameters"] = new JArray(a.Parameters.Select(p => new JObject { ["name"] = p.Name, ["type"] = p.Type?.FullName }))
        };

        private static string Signature(NodeActionInfo a) =>
            a.Name + "(" + string.Join(", ", a.Parameters.Select(p => OpennessValues.Short(p.Type) + " " + p.Name)) + ")";

        /// <summary>Display names that several children of one list share, which cannot then be
        /// <em>addressed</em> by name — listed items carry their index instead.</summary>
        private static HashSet<string> Duplicates(List<IObjectNode> items) =>
            new HashSet<string>(items.Where(i => !string.IsNullOrEmpty(i.DisplayName)).GroupBy(i => i.DisplayName)
                .Where(g => g.Count() > 1).Select(g => g.Key));

        /// <summary>How to reach a declared child: by name when it is the only child of that name,
        /// by position otherwise.</summary>
        private static PathSegment ChildSegment(string composition, IObjectNode child, int index, HashSet<string> dupes)
        {
            // Unnamed items and items sharing a name are addressed by position. The position is
            // their index within the kept list, which matches [n] in Pick as long as the order is
            // unchanged.
            if (string.IsNullOrEmpty(child.DisplayName) || dupes.Contains(child.DisplayName))
                return new PathSegment(composition, index: index);
            return new PathSegment(composition, child.DisplayName);
        }

        /// <summary>Read a member list; a failure or a null list yields an empty one, so one
        /// failing member does not lose the rest of the listing.</summary>
        private static IReadOnlyList<T> SafeList<T>(Func<IReadOnlyList<T>> get)
        {
            // A member list that throws or is null becomes empty. Listings and error messages then
            // still show the other members.
            try { return get() ?? Array.Empty<T>(); }
            catch { return Array.Empty<T>(); }
        }

        private static string CompositionNotObject(Resolved r) =>
            $"'{r.Path}' is the composition {r.CompositionName}: pick one item with [\"name\"] or [index].";

        private static string NoSuchAttribute(IObjectNode node, ObjectPath path, string name)
        {
            var names = SafeList(node.GetAttributeInfos).Select(i => i.Name).ToList();
            var near = names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return $"{node.TypeName} at '{path}' has no attribute '{name}'." +
                (near != null ? " Did you mean '" + near + "'?" : "") +
                (names.Count > 0 ? " Attributes: " + string.Join(", ", names.OrderBy(n => n, StringComparer.Ordinal)) : "");
        }

        private static string NoSuchStep(IObjectNode node, ObjectPath walked, PathSegment seg)
        {
            var compositions = SafeList(node.GetCompositionNames);
            var links = SafeList(node.GetLinks).Select(l => l.Name).ToList();
            // Only a caseless equal is suggested. Compositions come before links, so a name that
            // is both suggests the composition.
            var near = compositions.Concat(links).FirstOrDefault(n => string.Equals(n, seg.Name, StringComparison.OrdinalIgnoreCase));
            // An empty walked path is shown as "(project)", so the message never quotes an empty
            // location.
            return $"{node.TypeName} at '{(walked.ToString().Length == 0 ? "(project)" : walked.ToString())}' has no composition or link '{seg.Name}' (column {seg.Column})." +
                (near != null ? " Did you mean '" + near + "'?" : "") +
                " Compositions: " + (compositions.Count == 0 ? "none" : string.Join(", ", compositions)) +
                ". Links: " + (links.Count == 0 ? "none" : string.Join(", ", links)) + ".";
        }
    }
}
