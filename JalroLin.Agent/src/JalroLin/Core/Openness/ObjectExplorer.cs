using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// Navigates whatever an <see cref="IObjectModel"/> returns, without knowing that object model in
    /// particular. Four operations (browse/get/set/invoke) cover the whole catalogue, so the agent never
    /// needs a tool per object model.
    ///
    /// The explorer reports what an object offers (its attributes, their access and accepted types, its
    /// sub-objects, its actions) and lets the caller ask for more with a longer path.
    /// <see cref="ObjectExplorer.IsReadOnlyAction"/> is how the caller keeps automatic use to known-safe
    /// operations.
    ///
    /// Output is bounded by count and depth.
    /// </summary>
    public sealed class ObjectExplorer
    {
        /// <summary>How deep <c>browse</c> will go, whatever depth is asked for.</summary>
        public const int MaxDepth = 3;

        /// <summary>The actions that never change anything, as a fixed allow-list. Anything else needs
        /// to be asked for.</summary>
        public static readonly string[] ReadOnlyActions = { "GetAttributes" };

        /// <summary>The longest name list a describe output or an unmatched-name error is allowed to make.
        /// The reasoning model reads that output into its context, so an unbounded list is an unbounded
        /// cost.</summary>
        public int NameLimit { get; set; } = 50;

        /// <summary>How many child objects are themselves described (without their attributes) under a
        /// describe with depth 2 or more. Past this only their name and path are reported.</summary>
        public int NestedChildLimit { get; set; } = 20;

        /// <summary>How many items a composition listing reports. The real count is still returned
        /// beside the listing.</summary>
        public int ListLimit { get; set; } = 500;

        /// <summary>How many parent→child steps the explorer may take looking for an object's path in
        /// one tool call. A path it cannot find inside this budget is left out.</summary>
        public int PathScanBudget { get; set; } = 5000;

        /// <summary>Steps remaining in the current tool call. Spent by <see cref="PathOf"/>; see
        /// <see cref="PathScanBudget"/>.</summary>
        private int _pathBudget;

        private readonly IObjectModel _model;
        private readonly Dictionary<PathRoot, IReadOnlyList<SoftwareTarget>> _targets
            = new Dictionary<PathRoot, IReadOnlyList<SoftwareTarget>>();

        public ObjectExplorer(IObjectModel model)
        {
            // The explorer cannot work without a model, so a null one is rejected at construction.
            _model = model ?? throw new System.ArgumentNullException(nameof(model));
        }

        /// <summary>Whether <paramref name="action"/> is one the caller may perform unprompted.</summary>
        public static bool IsReadOnlyAction(string action)
        {
            // A null action is compared as an empty string and is never in the allow-list.
            return System.Array.IndexOf(ReadOnlyActions, action ?? "") >= 0;
        }

        // -- browse --------------------------------------------------------------------

        /// <summary>
        /// Describes the object at <paramref name="path"/> down to <paramref name="depth"/> levels, so one
        /// call can stand in for paging through a folder one item at a time.
        /// </summary>
        public JObject Browse(string path, int depth = 1)
        {
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException($"browse takes an object path; use get for '@{parsed.Attribute}'.");
            // Depth is clamped to 0..MaxDepth; for example, 7 becomes 3 and -1 becomes 0.
            depth = System.Math.Max(0, System.Math.Min(MaxDepth, depth));

            var r = Resolve(parsed);
            if (r.Composition != null)
                return ListComposition(r);

            return Describe(r.Node, r.Path, depth, new HashSet<object>(), withAttributes: true);
        }

        // -- get / set -----------------------------------------------------------------

        /// <summary>Reads one attribute. The value is returned decoded enough to act on; the raw reply is
        /// never passed through, because it can be a native handle.</summary>
        public JObject Get(string path, string attribute = null)
        {
            // The path budget is reset at the start of every tool call that may turn object values
            // into paths, so one call's path scans cannot starve the next. Browse does not reset
            // it, because Describe converts values without PathOf.
            _pathBudget = PathScanBudget;
            (Resolved r, string name) = ResolveAttributeTarget(path, attribute);
            var info = r.Node.GetAttributeInfos().FirstOrDefault(i => i.Name == name);

            var header = Header(r.Node, r.Path);
            header["attribute"] = name;
            if (info != null)
            {
                header["access"] = info.Access;
                header["types"] = TypeNames(info.SupportedTypes);
                if (!info.CanRead)
                {
                    header["readable"] = false;
                    return header;
                }
            }

            object value;
            // The filter limits the rewrite to attributes the reflection did not list. An
            // advertised attribute that fails to read propagates its original exception.
            try { value = r.Node.GetAttribute(name); }
            catch (System.Exception e) when (info == null)
            {
                // Only a name the reflection did not advertise gets the "no such attribute" wording with
                // its did-you-mean list. A name it DID advertise is known to exist, so its failure is
                // passed on as it is.
                throw new ExplorerException(NoSuchAttribute(r.Node, r.Path, name)
                    + $" (Openness: {e.Message})");
            }
            header["value"] = OpennessValues.ToJson(value, _model.Wrap, PathOf);
            return header;
        }

        /// <summary>
        /// Writes one attribute and reads it back, so a caller can confirm a write instead of trusting
        /// the reply.
        /// </summary>
        public JObject Set(string path, string attribute, JToken value)
        {
            _pathBudget = PathScanBudget;
            (Resolved r, string name) = ResolveAttributeTarget(path, attribute);
            var infos = r.Node.GetAttributeInfos();
            var info = infos.FirstOrDefault(i => i.Name == name)
                ?? throw new ExplorerException(NoSuchAttribute(r.Node, r.Path, name));
            if (!info.CanWrite)
                throw new ExplorerException($"'{name}' on {r.Node.TypeName} is {info.Access}: it cannot be written.");

            object typed = OpennessValues.FromJson(
                value, info.SupportedTypes, ResolveObject, "value for '" + name + "'");

            var result = Header(r.Node, r.Path);
            result["attribute"] = name;
            result["types"] = TypeNames(info.SupportedTypes);
            // "before" and "after" are read only for readable attributes. A read failure becomes
            // an error object instead of aborting the write.
            if (info.CanRead) result["before"] = TryRead(r.Node, name);

            r.Node.SetAttribute(name, typed);

            // "written" echoes the converted value that was passed to the model, which can differ
            // from "after" if the model adjusts it.
            result["written"] = OpennessValues.ToJson(typed, _model.Wrap, PathOf);
            if (info.CanRead) result["after"] = TryRead(r.Node, name);
            return result;
        }

        // -- invoke --------------------------------------------------------------------

        /// <summary>
        /// Runs an action. <paramref name="args"/> is a positional JSON array or an object keyed by
        /// parameter name; overloads are distinguished by how many arguments they take.
        /// </summary>
        public JObject Invoke(string path, string action, JToken args)
        {
            _pathBudget = PathScanBudget;
            if (!ObjectPath.IsIdentifier(action))
                throw new ExplorerException($"'{action}' is not an action name.");
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException(
                    $"invoke takes an object path without '@{parsed.Attribute}'.");
            var r = Resolve(parsed);
            if (r.Composition != null)
                throw new ExplorerException(CompositionNotObject(r));

            var result = Header(r.Node, r.Path);
            result["action"] = action;

            if (action == "GetAttributes") return GetAttributes(r, args, result);

            var candidates = r.Node.GetActions().Where(a => a.Name == action).ToList();
            if (candidates.Count == 0)
            {
                var all = r.Node.GetActions();
                throw new ExplorerException(
                    $"{r.Node.TypeName} at '{r.Path}' has no action '{action}'. " +
                    (all.Count == 0
                        ? "It offers none."
                        : "Actions: " + string.Join(", ", all.Select(Signature).Distinct())));
            }

            // The args shape is checked only after the action is known to exist, so an unknown
            // action name is reported before a malformed args value.
            if (args != null && args.Type != JTokenType.Array && args.Type != JTokenType.Object
                && args.Type != JTokenType.Null)
                throw new ExplorerException("args must be a JSON array (positional) or object (by parameter name).");

            // A null or JSON-null args counts as zero arguments and so selects only parameterless
            // overloads.
            var given = (args as JArray)?.Count ?? ((args as JObject)?.Count ?? 0);
            var misfits = new List<string>();
            // The first overload of the right arity whose arguments convert is invoked. Conversion
            // failures of the others are collected only so the final error can explain each one.
            foreach (var c in candidates.Where(a => a.Parameters.Count == given))
            {
                List<KeyValuePair<System.Type, object>> marshalled;
                try { marshalled = Arguments(c, args); }
                catch (ExplorerException e) { misfits.Add(Signature(c) + ": " + e.Message); continue; }

                var raw = r.Node.Invoke(action, marshalled);
                result["parameters"] = new JArray(c.Parameters.Select(p => new JObject
                {
                    ["name"] = p.Name,
                    ["type"] = p.Type?.FullName
                }));
                result["result"] = OpennessValues.ToJson(raw, _model.Wrap, PathOf);
                return result;
            }
            throw new ExplorerException(
                $"no '{action}' overload takes these {given} argument(s). " +
                "Overloads: " + string.Join(", ", candidates.Select(Signature)) +
                (misfits.Count > 0 ? ". " + string.Join("; ", misfits) : ""));
        }

        // -- resolution ----------------------------------------------------------------

        /// <summary>A path resolved against the live tree.</summary>
        public sealed class Resolved
        {
            public IObjectNode Node;
            /// <summary>Set when the path ends on a composition: callers list it rather than use it.</summary>
            public INodeComposition Composition;
            public string CompositionName;
            /// <summary>The resolved path, ending on the composition when there is one.</summary>
            public ObjectPath Path;
            /// <summary>For a composition, the path of <see cref="Node"/>, which holds it.</summary>
            public ObjectPath OwnerPath;
        }

        /// <summary>
        /// Walks <paramref name="path"/> from its root node. Each resolved node is checked against the
        /// node's own list of compositions and links rather than a fixed one, so the same call works on a
        /// block, a symbol table, an FB interface group, or an HMI screen.
        /// </summary>
        public Resolved Resolve(ObjectPath path)
        {
            IObjectNode node = RootOf(path);
            var walked = RootPath(path);

            for (int k = 0; k < path.Segments.Count; k++)
            {
                var seg = path.Segments[k];
                bool last = k == path.Segments.Count - 1;

                var comps = node.GetCompositionNames();
                if (comps.Contains(seg.Name))
                {
                    // Being listed among the composition names does not guarantee the composition
                    // can be fetched, so a null result is reported as unreadable.
                    var comp = node.GetComposition(seg.Name)
                        ?? throw new ExplorerException($"composition '{seg.Name}' of {node.TypeName} at '{walked}' could not be read.");

                    if (!seg.HasIndexer)
                    {
                        // A bare composition name is valid only as the last segment, where the
                        // caller receives the composition for listing.
                        if (last)
                            return new Resolved { Node = node, Composition = comp, CompositionName = seg.Name,
                                                  Path = walked.Append(seg), OwnerPath = walked };
                        throw new ExplorerException(
                            $"'{seg.Name}' (column {seg.Column}) is a composition: pick one child with " +
                            $"{seg.Name}[\"name\"] or {seg.Name}[0] before continuing.");
                    }
                    node = Pick(comp, seg, walked);
                    walked = walked.Append(seg);
                    continue;
                }

                var link = node.GetLinks().FirstOrDefault(l => l.Name == seg.Name);
                if (link != null)
                {
                    if (seg.HasIndexer)
                        throw new ExplorerException(
                            $"'{seg.Name}' (column {seg.Column}) is a single object, not a composition: drop the [ ].");
                    // A link declared by the node can still be empty, and an empty link ends
                    // resolution with an error.
                    node = node.GetLink(seg.Name)
                        ?? throw new ExplorerException($"'{seg.Name}' of {node.TypeName} at '{walked}' is empty (null).");
                    walked = walked.Append(seg);
                    continue;
                }

                throw new ExplorerException(NoSuchStep(node, walked, seg));
            }
            return new Resolved { Node = node, Path = walked };
        }

        private IObjectNode RootOf(ObjectPath path)
        {
            if (path.Root == PathRoot.Project) return _model.Project;
            return ResolveTarget(path.Root, path.Target).Node;
        }

        /// <summary>The root part of <paramref name="path"/> alone, for building child paths from.</summary>
        private static ObjectPath RootPath(ObjectPath path)
        {
            // The rebuilt root keeps the plc:/hmi: prefix and the quoted target name, so child
            // paths keep the same root the caller wrote.
            var prefix = path.Root == PathRoot.Project ? "" : (path.Root == PathRoot.Plc ? "plc:" : "hmi:");
            var target = path.Target == null ? "" : ObjectPath.Quote(path.Target);
            return ObjectPath.Parse(prefix + target);
        }

        /// <summary>The one PLC or HMI in the project, or the one named <paramref name="name"/>.</summary>
        public SoftwareTarget ResolveTarget(PathRoot kind, string name)
        {
            var all = Targets(kind);
            var label = kind == PathRoot.Plc ? "PLC" : "HMI";
            string names()
            {
                return all.Count == 0
                    ? "none"
                    : string.Join(", ", all.Select(t => t.Name
                        + (t.Device != null && t.Device != t.Name ? " (device " + t.Device + ")" : "")));
            }

            if (string.IsNullOrEmpty(name))
            {
                // With no name, the target is implied only when the project has exactly one of
                // that kind.
                if (all.Count == 1) return all[0];
                throw new ExplorerException(all.Count == 0
                    ? "The project has no " + label + "."
                    : $"The project has {all.Count} {label}s — name one ({kind.ToString().ToLowerInvariant()}:<name>): {names()}.");
            }

            // An exact match is tried first; case is ignored only as a second attempt.
            foreach (var cmp in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (var key in new Func<SoftwareTarget, string>[] { t => t.Name, t => t.Device })
                {
                    var hits = all.Where(t => string.Equals(key(t), name, cmp)).ToList();
                    if (hits.Count == 1) return hits[0];
                    if (hits.Count > 1)
                        throw new ExplorerException($"'{name}' matches {hits.Count} {label}s: " +
                                                    string.Join(", ", hits.Select(h => h.Name + " (device " + h.Device + ")")) + ".");
                }
            }
            throw new ExplorerException($"No {label} named '{name}'. {label}s in this project: {names()}.");
        }

        private IReadOnlyList<SoftwareTarget> Targets(PathRoot kind)
        {
            // Target lists are fetched once per explorer and kept, and a null reply is stored as
            // an empty list.
            if (!_targets.TryGetValue(kind, out var list))
                _targets[kind] = list = _model.Targets(kind) ?? new SoftwareTarget[0];
            return list;
        }

        /// <summary>Picks one child of a composition by name or by 0-based position.</summary>
        private IObjectNode Pick(INodeComposition comp, PathSegment seg, ObjectPath walked)
        {
            if (seg.Index.HasValue)
            {
                int idx = 0;
                foreach (var item in comp.Items())
                {
                    // idx keeps counting past the wanted position so the error can report the real
                    // item count. For example, 3 items and index 5 gives "3 item(s) … (0..2)".
                    if (idx++ == seg.Index.Value) return item;
                }
                throw new ExplorerException(
                    $"{seg.Name}[{seg.Index}] at '{walked}': there are {idx} item(s); positions are 0-based (0..{System.Math.Max(0, idx - 1)}).");
            }

            // The composition's own lookup is tried before scanning display names.
            var exact = comp.Find(seg.Key);
            if (exact != null) return exact;

            // Fall back to matching the display name of every item.
            var items = comp.Items().ToList();
            var byName = items.Where(n => n.DisplayName == seg.Key).ToList();
            if (byName.Count == 1) return byName[0];
            if (byName.Count > 1)
                throw new ExplorerException(
                    $"{byName.Count} items named \"{seg.Key}\" in {seg.Name} at '{walked}': use a position, e.g. {seg.Name}[{items.IndexOf(byName[0])}].");

            // Case-insensitive only when it identifies exactly one child; a case-only difference between
            // two siblings is ambiguous, not "close".
            var fuzzy = items.Where(n => string.Equals(n.DisplayName, seg.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            // A case-insensitive match is accepted only when it is unique. Two or more fall
            // through to the "no item" error.
            if (fuzzy.Count == 1) return fuzzy[0];

            // The error lists at most NameLimit names, and an ellipsis marks that more exist.
            var available = items.Select(n => n.DisplayName ?? "(unnamed)").Take(NameLimit).ToList();
            throw new ExplorerException(
                $"No item named \"{seg.Key}\" in {seg.Name} at '{walked}' ({items.Count} item(s)" +
                (available.Count > 0 ? ": " + string.Join(", ", available) + (items.Count > available.Count ? ", …" : "") : "") + ").");
        }

        private (Resolved, string attribute) ResolveAttributeTarget(string path, string attribute)
        {
            var parsed = ParsePath(path);
            // An attribute may come from the path or the argument. Both are allowed only when they
            // agree.
            if (parsed.Attribute != null && !string.IsNullOrEmpty(attribute) && parsed.Attribute != attribute)
                throw new ExplorerException(
                    $"two attributes given: '@{parsed.Attribute}' in the path and '{attribute}'. Use one.");
            var name = parsed.Attribute ?? attribute;
            if (string.IsNullOrEmpty(name))
                throw new ExplorerException("no attribute: pass one, or end the path with @Name.");
            if (!ObjectPath.IsIdentifier(name))
                throw new ExplorerException($"'{name}' is not an attribute name.");

            var r = Resolve(parsed.WithoutAttribute());
            if (r.Composition != null) throw new ExplorerException(CompositionNotObject(r));
            return (r, name);
        }

        /// <summary>
        /// Resolves an object path to the identity of the object it denotes, for values and arguments
        /// that take object references.
        /// </summary>
        private object ResolveObject(string path)
        {
            return ResolveNode(path).Identity;
        }

        /// <summary>Resolves an object path to the node it denotes.</summary>
        private IObjectNode ResolveNode(string path)
        {
            var parsed = ParsePath(path);
            if (parsed.Attribute != null)
                throw new ExplorerException($"an object reference cannot end with '@{parsed.Attribute}'.");
            var r = Resolve(parsed);
            if (r.Composition != null) throw new ExplorerException(CompositionNotObject(r));
            return r.Node;
        }

        private static ObjectPath ParsePath(string path)
        {
            try { return ObjectPath.Parse(path); }
            catch (ObjectPathException e) { throw new ExplorerException(e.Message); }
        }

        // -- describe ------------------------------------------------------------------

        private JObject Describe(IObjectNode node, ObjectPath path, int depth, HashSet<object> seen, bool withAttributes)
        {
            var obj = Header(node, path);

            // The same object can be reached twice. Expand it once; a second reference is only an address.
            if (node.Identity != null && !seen.Add(node.Identity))
            {
                obj["already_listed"] = true;
                return obj;
            }

            if (withAttributes)
            {
                var attrs = new JArray();
                foreach (var info in SafeList(node.GetAttributeInfos).OrderBy(i => i.Name, StringComparer.Ordinal))
                {
                    var a = new JObject
                    {
                        ["name"] = info.Name,
                        ["access"] = info.Access,
                        ["types"] = TypeNames(info.SupportedTypes)
                    };
                    // Values are inlined only when every accepted type is simple. Anything else,
                    // or an attribute that accepts no types, is left to get.
                    if (info.CanRead && info.SupportedTypes.Count > 0 && info.SupportedTypes.All(OpennessValues.IsSimple))
                    {
                        try { a["value"] = OpennessValues.ToJson(node.GetAttribute(info.Name), _model.Wrap); }
                        catch (System.Exception e) { a["error"] = e.Message; }
                    }
                    else if (info.CanRead)
                    {
                        a["value_omitted"] = "not a simple type: use get";
                    }
                    attrs.Add(a);
                }
                obj["attributes"] = attrs;
            }

            var compositions = new JArray();
            foreach (var name in SafeList(node.GetCompositionNames))
            {
                var entry = new JObject { ["name"] = name };
                INodeComposition comp;
                try { comp = node.GetComposition(name); }
                catch (System.Exception e) { entry["error"] = e.Message; compositions.Add(entry); continue; }
                if (comp == null) { entry["error"] = "could not be read"; compositions.Add(entry); continue; }

                if (depth == 0)
                {
                    entry["count"] = comp.Count;
                    compositions.Add(entry);
                    continue;
                }

                // Keep at most NameLimit items; stop enumerating there when the composition knows its
                // own count, otherwise go on to count them all.
                var items = new List<IObjectNode>();
                int enumerated = 0;
                try
                {
                    foreach (var item in comp.Items())
                    {
                        if (enumerated < NameLimit) items.Add(item);
                        enumerated++;
                        // Enumeration stops at NameLimit only when the composition reports its own
                        // Count. Without a Count, the loop runs to the end so the reported count
                        // is the real total, and only the first NameLimit items are kept.
                        if (enumerated >= NameLimit && comp.Count != null) break;
                    }
                }
                catch (System.Exception e) { entry["error"] = e.Message; }

                // A known Count wins. Otherwise the full enumeration count is used; if enumeration
                // threw partway, that count covers only what was read before the error.
                entry["count"] = comp.Count ?? enumerated;
                var dupes = Duplicates(items);
                var handles = new JArray();
                var children = new JArray();
                for (int i = 0; i < items.Count; i++)
                {
                    var child = items[i];
                    var childPath = path.Append(ChildSegment(name, child, i, dupes));
                    handles.Add(new JObject { ["name"] = child.DisplayName, ["path"] = childPath.ToString() });
                    // Only the first NestedChildLimit children are described recursively, and
                    // always without attributes. The rest appear only as name and path handles.
                    if (depth >= 2 && i < NestedChildLimit)
                        children.Add(Describe(child, childPath, depth - 1, seen, withAttributes: false));
                }
                entry["items"] = handles;
                // "more" appears only when items were dropped. With NameLimit 50 and 120 items, 50
                // handles are listed and the hint points to browsing the bare composition, which
                // lists up to ListLimit.
                if ((comp.Count ?? enumerated) > items.Count)
                    entry["more"] = $"browse {path.Append(new PathSegment(name))} to list up to {ListLimit}";
                if (depth >= 2) entry["children"] = children;

                compositions.Add(entry);
            }
            obj["compositions"] = compositions;

            obj["links"] = new JArray(SafeList(node.GetLinks).Select(l => new JObject
            {
                ["name"] = l.Name,
                ["type"] = l.TypeName,
                ["path"] = path.Append(new PathSegment(l.Name)).ToString()
            }));

            obj["actions"] = new JArray(SafeList(node.GetActions).Select(ActionJson));
            return obj;
        }

        private JObject ListComposition(Resolved r)
        {
            var items = new List<IObjectNode>();
            int seen = 0;
            foreach (var item in r.Composition.Items())
            {
                // The first ListLimit items are kept. Without a known Count the loop runs on, so
                // the count returned is the real total.
                if (seen < ListLimit) items.Add(item);
                seen++;
                if (seen >= ListLimit && r.Composition.Count != null) break;
            }

            var dupes = Duplicates(items);
            var handles = new JArray();
            for (int i = 0; i < items.Count; i++)
                handles.Add(new JObject
                {
                    ["index"] = i,
                    ["name"] = items[i].DisplayName,
                    ["type"] = items[i].TypeName,
                    ["path"] = r.OwnerPath.Append(ChildSegment(r.CompositionName, items[i], i, dupes)).ToString()
                });

            var obj = new JObject
            {
                ["path"] = r.Path.ToString(),
                ["kind"] = "composition",
                ["owner_type"] = r.Node.TypeName,
                ["count"] = r.Composition.Count ?? seen,
                ["items"] = handles
            };
            // truncated_at is set only when the listing holds fewer items than the composition
            // does.
            if ((r.Composition.Count ?? seen) > items.Count) obj["truncated_at"] = ListLimit;
            return obj;
        }

        /// <summary>
        /// Reads a set of attributes in one call, for callers that already know the names, or every
        /// readable attribute when no names are given.
        /// </summary>
        private JObject GetAttributes(Resolved r, JToken args, JObject result)
        {
            var infos = r.Node.GetAttributeInfos();
            List<string> names;
            // A null args, JSON null or an empty array all mean every readable attribute, in
            // ordinal name order.
            if (args == null || args.Type == JTokenType.Null ||
                (args is JArray none && none.Count == 0))
            {
                names = infos
                    .Where(i => i.CanRead)
                    .Select(i => i.Name)
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .ToList();
            }
            else if (args is JArray arr && arr.All(t => t.Type == JTokenType.String))
            {
                names = arr.Select(t => (string)t).ToList();
            }
            else
            {
                throw new ExplorerException(
                    "GetAttributes takes a JSON array of attribute names (or nothing for all readable ones).");
            }

            var values = new JObject();
            foreach (var name in names)
            {
                var info = infos.FirstOrDefault(i => i.Name == name);
                if (info == null)
                {
                    // An unknown or unreadable name gets an error entry of its own, and the other
                    // names are still read.
                    values[name] = new JObject { ["error"] = "no such attribute" };
                    continue;
                }
                if (!info.CanRead)
                {
                    values[name] = new JObject { ["error"] = "not readable (" + info.Access + ")" };
                    continue;
                }
                values[name] = TryRead(r.Node, name);
            }
            result["result"] = values;
            return result;
        }

        // -- path computation ----------------------------------------------------------

        /// <summary>
        /// The path that resolves back to <paramref name="node"/>, or null when none can be found.
        /// Used to give object values read from attributes and action results a path to follow.
        ///
        /// <para>Built by walking from the node up through its parents; at each step the child is
        /// addressed by name when that name is unique among its siblings, otherwise by position.</para>
        ///
        /// <para>It may return null where a path exists but cannot be found: a parent whose
        /// compositions cannot be walked, or more steps than the call's remaining budget allows.</para>
        /// </summary>
        private string PathOf(IObjectNode node)
        {
            if (_pathBudget <= 0) return null;

            var steps = new List<PathSegment>();
            var cur = node;
            // The upward walk is capped at 24 parents, so a parent chain that never reaches the
            // project or a PLC/HMI ends with null rather than looping.
            for (int depth = 0; cur != null && depth < 24; depth++)
            {
                // PLC and HMI nodes are checked before the project, so an object under a target
                // gets a short plc:/hmi: path instead of a full path from the project.
                var rooted = ShortcutFor(cur);
                if (rooted != null) return Join(rooted, steps);

                // The project's own path is the empty path, so the steps collected so far become a
                // project-rooted path.
                if (Same(cur, _model.Project)) return Join(ObjectPath.Parse(""), steps);

                var parent = cur.Parent;
                if (parent == null) return null;
                var step = SegmentWithin(parent, cur, ref _pathBudget);
                if (step == null) return null;
                steps.Insert(0, step);
                cur = parent;
            }
            return null;
        }

        /// <summary>A targeted path for <paramref name="node"/> when it is the PLC or HMI itself.</summary>
        private ObjectPath ShortcutFor(IObjectNode node)
        {
            foreach (var kind in new[] { PathRoot.Plc, PathRoot.Hmi })
            {
                IReadOnlyList<SoftwareTarget> targets;
                // A failure to list one kind of target only skips that kind.
                try { targets = Targets(kind); } catch { continue; }
                var t = targets.FirstOrDefault(x => Same(x.Node, node));
                if (t == null) continue;
                var prefix = kind == PathRoot.Plc ? "plc:" : "hmi:";
                // The target is labelled by its name when no other target of the same kind has
                // that name. Otherwise it falls back to the device, then to the name, then to an
                // empty label.
                var disambiguated = t.Name != null && targets.Count(x => x.Name == t.Name) == 1;
                var label = disambiguated ? t.Name : (t.Device ?? t.Name ?? "");
                return ObjectPath.Parse(prefix + ObjectPath.Quote(label));
            }
            return null;
        }

        /// <summary>The one step from <paramref name="parent"/> to <paramref name="child"/>, or null.</summary>
        private PathSegment SegmentWithin(IObjectNode parent, IObjectNode child, ref int budget)
        {
            // Compositions first, checked against every entry.
            foreach (var cname in SafeList(parent.GetCompositionNames))
            {
                INodeComposition comp;
                // Compositions that cannot be read or enumerated are skipped, so another
                // composition or a link may still locate the child.
                try { comp = parent.GetComposition(cname); } catch { continue; }
                if (comp == null) continue;

                var items = new List<IObjectNode>();
                int at = -1;
                try
                {
                    foreach (var it in comp.Items())
                    {
                        // Every item visited in any composition costs one budget step, including
                        // items after the child has been found. Once the budget goes below zero
                        // the whole lookup returns null, and PathOf gives up for this call.
                        if (--budget < 0) return null;
                        // Only the first item matching the child is recorded, so a child appearing
                        // twice is addressed at its first position.
                        if (at < 0 && Same(it, child)) at = items.Count;
                        items.Add(it);
                    }
                }
                catch { continue; }
                if (at < 0) continue;

                var name = items[at].DisplayName;
                // The name is used only when it is non-empty and no sibling shares it. Otherwise
                // the segment is positional, so it resolves back to this exact item.
                bool unique = !string.IsNullOrEmpty(name) && items.Count(i => i.DisplayName == name) == 1;
                return unique ? new PathSegment(cname, name) : new PathSegment(cname, null, at);
            }

            // An object reached through a link.
            foreach (var l in SafeList(parent.GetLinks))
            {
                // Each link lookup costs one budget step, like a composition item.
                if (--budget < 0) return null;
                IObjectNode got;
                try { got = parent.GetLink(l.Name); } catch { continue; }
                if (got != null && Same(got, child)) return new PathSegment(l.Name);
            }
            return null;
        }

        private static string Join(ObjectPath root, List<PathSegment> segments)
        {
            var p = root;
            foreach (var s in segments) p = p.Append(s);
            return p.ToString();
        }

        private static bool Same(IObjectNode a, IObjectNode b)
        {
            // Two nodes are the same when they are the same wrapper or share a non-null Identity,
            // since the model can return different wrappers for one object.
            return a != null && b != null
                && (ReferenceEquals(a, b) || (a.Identity != null && a.Identity.Equals(b.Identity)));
        }

        /// <summary>A node's attribute, with a model failure reported rather than allowed to throw.</summary>
        private JToken TryRead(IObjectNode node, string name)
        {
            try { return OpennessValues.ToJson(node.GetAttribute(name), _model.Wrap, PathOf); }
            catch (System.Exception e) { return new JObject { ["error"] = e.Message }; }
        }

        private List<KeyValuePair<System.Type, object>> Arguments(NodeActionInfo action, JToken args)
        {
            var list = new List<KeyValuePair<System.Type, object>>();
            if (args is JObject by)
            {
                var unknown = by.Properties().Select(p => p.Name)
                    .Where(n => action.Parameters.All(p => p.Name != n)).ToList();
                if (unknown.Count > 0)
                    throw new ExplorerException("unknown parameter(s) " + string.Join(", ", unknown));
            }

            for (int i = 0; i < action.Parameters.Count; i++)
            {
                var p = action.Parameters[i];
                // Only overloads whose parameter count equals the number of given arguments reach
                // this point, so arr[i] stays in range. For an object, unknown names were rejected
                // above, so a missing name is reported here as a missing parameter.
                JToken raw = args is JArray arr ? arr[i] : ((JObject)args)[p.Name];
                if (raw == null) throw new ExplorerException("missing parameter '" + p.Name + "'");
                list.Add(new KeyValuePair<System.Type, object>(
                    p.Type, OpennessValues.FromJson(raw, new[] { p.Type }, ResolveObject,
                        "parameter '" + p.Name + "'")));
            }
            return list;
        }

        // -- shared shaping ------------------------------------------------------------

        private static JObject Header(IObjectNode node, ObjectPath path)
        {
            var obj = new JObject { ["path"] = path.ToString(), ["type"] = node.TypeName };
            if (node.DisplayName != null) obj["name"] = node.DisplayName;
            return obj;
        }

        // -- formatting ----------------------------------------------------------------

        private static JArray TypeNames(IReadOnlyList<System.Type> types)
        {
            // A null entry in the type list is shown as "?".
            return new JArray(types.Select(t => (object)(t?.FullName ?? "?")).ToArray());
        }

        private static JObject ActionJson(NodeActionInfo a)
        {
            return new JObject
            {
                ["name"] = a.Name,
                ["parameters"] = new JArray(a.Parameters.Select(p => new JObject
                {
                    ["name"] = p.Name,
                    ["type"] = p.Type?.FullName
                }))
            };
        }

        private static string Signature(NodeActionInfo a)
        {
            return a.Name + "(" + string.Join(", ", a.Parameters.Select(p => OpennessValues.Short(p.Type) + " " + p.Name)) + ")";
        }

        private static HashSet<string> Duplicates(List<IObjectNode> items)
        {
            return new HashSet<string>(
                items.Where(i => !string.IsNullOrEmpty(i.DisplayName))
                     .GroupBy(i => i.DisplayName)
                     .Where(g => g.Count() > 1)
                     .Select(g => g.Key));
        }

        /// <summary>Addresses a child by name when that resolves back to it, otherwise by index.</summary>
        private static PathSegment ChildSegment(string composition, IObjectNode child, int index, HashSet<string> dupes)
        {
            // An empty or duplicated display name would not resolve back to this child, so the
            // child is addressed by position instead.
            if (string.IsNullOrEmpty(child.DisplayName) || dupes.Contains(child.DisplayName))
                return new PathSegment(composition, null, index);
            return new PathSegment(composition, child.DisplayName);
        }

        private static IReadOnlyList<T> SafeList<T>(System.Func<IReadOnlyList<T>> get)
        {
            // A member that throws or returns null is treated as having none, so a single failing
            // query does not abort a whole describe.
            try { return get() ?? new T[0]; }
            catch { return new T[0]; }
        }

        private static string CompositionNotObject(Resolved r)
        {
            return $"'{r.Path}' is the composition {r.CompositionName}: pick one item with [\"name\"] or [index].";
        }

        /// <summary>
        /// Names an attribute that did not resolve, with a case-insensitive match when there is one and
        /// the attributes the object does have.
        /// </summary>
        private static string NoSuchAttribute(IObjectNode node, ObjectPath path, string name)
        {
            var names = SafeList(node.GetAttributeInfos).Select(i => i.Name).ToList();
            var hit = names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return $"{node.TypeName} at '{path}' has no attribute '{name}'."
                + (hit != null ? " Did you mean '" + hit + "'?" : "")
                + (names.Count > 0 ? " Attributes: " + string.Join(", ", names.OrderBy(n => n, StringComparer.Ordinal)) : "");
        }

        private static string NoSuchStep(IObjectNode node, ObjectPath walked, PathSegment seg)
        {
            static string join(IReadOnlyList<string> names)
            {
                return names.Count == 0 ? "none" : string.Join(", ", names);
            }

            var comps = SafeList(node.GetCompositionNames);
            var links = SafeList(node.GetLinks).Select(l => l.Name).ToList();
            // The suggestion is the first composition or link that differs only in case.
            // Compositions are checked before links.
            var hit = comps.Concat(links).FirstOrDefault(n => string.Equals(n, seg.Name, StringComparison.OrdinalIgnoreCase));
            // The empty path is the project, so it is shown as "(project)" instead of blank
            // quotes.
            return $"{node.TypeName} at '{(walked.ToString().Length == 0 ? "(project)" : walked.ToString())}' has no composition " +
                   $"or link '{seg.Name}' (column {seg.Column}).{(hit != null ? " Did you mean '" + hit + "'?" : "")}" +
                   $" Compositions: {join(comps)}. Links: {join(links)}.";
        }
    }
}
