using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Knowledge;

namespace JalroLin.Services
{
    /// <summary>One node of the compiler result tree, flattened to what a report needs.</summary>
    public sealed class CompilerNode
    {
        public string Path;       // the enclosing folder — or, when Description is empty, the node's own text
        public string Description;
        public string State;

        /// <summary>
        /// The nested messages: a condensed message hangs under the message that carries it
        /// instead of becoming a sibling.
        /// </summary>
        public readonly List<CompilerNode> Children = new List<CompilerNode>();
    }

    /// <summary>
    /// One actionable line of the compile protocol, structured: *which* target, *which* block and *where*
    /// in it — so an agent goes straight to the right source instead of parsing prose.
    /// </summary>
    public sealed class CompileMessage
    {
        public string Target;
        public string Block;        // "GVL_M (VarList[1])"; null for hardware
        public int? Network;        // 1-based, as the TIA UI counts them
        public int? Line;           // 1-based line within an ST source
        public string Severity;     // "error" | "warning"
        public string Text;
        public string Path;         // the whole trail, e.g. "GVL_M (VarList[1])/Network 1"

        /// <summary>
        /// Knowledge entries whose body speaks to the text of this diagnostic — the bridge from a
        /// specific compiler error to the article that explains it.
        /// Filled by <see cref="CompileReport.Add"/> from the knowledge index passed to it;
        /// empty when none is given, and never able to fail a compile.
        /// </summary>
        public readonly List<KnowledgeHit> KnowledgeHits = new List<KnowledgeHit>();
    }

    /// <summary>
    /// One rendering of the compiler result: summary counts plus the compiler tree as lines.
    /// </summary>
    public sealed class CompileReport
    {
        public int Errors, Warnings;
        public readonly List<string> Targets = new List<string>();
        public readonly List<string> Lines = new List<string>();
        /// <summary>The structured messages, including targets that could not be compiled at all.</summary>
        public readonly List<CompileMessage> Messages = new List<CompileMessage>();

        /// <summary>
        /// Appends one target's full compiler tree to the report. With a <paramref name="knowledge"/>
        /// index, each message gets its matching knowledge entries; without one, none.
        /// </summary>
        public void Add(string target, IEnumerable<CompilerNode> roots, KnowledgeIndex knowledge = null)
        {
            Targets.Add(target);
            Walk(target, roots, 0, new List<string>(), knowledge);
        }

        /// <summary>A target that never produced a tree is recorded without inventing messages — silence would read as "clean".</summary>
        public void AddUncompiled(string target, string reason)
        {
            Targets.Add(target);
            // An uncompiled target counts as an error, so a report with no messages cannot be
            // mistaken for a clean build.
            Errors++;
            Lines.Add(target + ": " + reason);
            Messages.Add(new CompileMessage { Target = target, Severity = "error", Text = reason, Path = target });
        }

        private void Walk(string target, IEnumerable<CompilerNode> nodes, int depth, List<string> chain, KnowledgeIndex knowledge)
        {
            // The walk stops below depth 10, so deeper compiler nodes are silently left out of
            // both Lines and Messages.
            if (nodes == null || depth > 10) return;
            foreach (var node in nodes)
            {
                // Errors and Warnings are only read here, never incremented. The counts in ToJson
                // come from whoever fills them.
                if (node == null) continue;
                var state = node.State ?? "";
                var text = (node.Description ?? "").Trim();
                var path = (node.Path ?? "").Trim();
                if (state == "Error" || state == "Warning")
                {
                    // Only Error and Warning are findings; one without a body prints its path alone.
                    if (text.Length > 0)
                    {
                        // Each depth level adds two spaces of indentation, so a depth-2 finding
                        // prints as "    [Error] Network 1: text".
                        Lines.Add(new string(' ', depth * 2) + "[" + state + "] " + path + ": " + text);
                        Messages.Add(ToMessage(target, chain, path, text, state, knowledge));
                    }
                    else if (path.Length > 0)
                        Lines.Add(new string(' ', depth * 2) + path);
                }

                // The chain is pushed before recursing and popped afterwards, so at any point it
                // holds exactly the ancestors of the current node. Siblings never see each other's
                // paths.
                chain.Add(path);
                Walk(target, node.Children, depth + 1, chain, knowledge);
                chain.RemoveAt(chain.Count - 1);
            }
        }

        private static CompileMessage ToMessage(string target, List<string> chain, string path, string text, string state, KnowledgeIndex knowledge)
        {
            var m = new CompileMessage
            {
                Target = target,
                Severity = state == "Error" ? "error" : "warning",
                Text = text,
                Path = string.Join("/", chain.Where(p => p.Length > 0).Concat(path.Length > 0 ? new[] { path } : new string[0])),
                Block = BlockOf(chain)
            };
            // The network and line numbers are taken from the node's own path only, not from any
            // ancestor in the chain.
            var net = NetworkLocation.Match(path);
            if (net.Success)
                m.Network = int.Parse(net.Groups["n"].Value, CultureInfo.InvariantCulture);
            var line = LineLocation.Match(path);
            // NumberStyles.None rejects signs and whitespace. A digit run too large for an int
            // fails TryParse and leaves Line null.
            if (line.Success && int.TryParse(line.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var ln))
                m.Line = ln;
            if (knowledge != null)
            {
                // the knowledge bridge never fails a compile report
                try { m.KnowledgeHits.AddRange(knowledge.Explain(text, 3)); }
                catch { }
            }
            return m;
        }

        // The innermost chain entry that reads as a block ("GVL_L (GlobalDB[28])") names the block;
        // failing that, the innermost entry of a chain at least two deep; otherwise null.
        public static string BlockOf(IReadOnlyList<string> chain)
        {
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                // The search runs from the innermost entry outwards, so a block nested inside
                // another block-like entry names the inner one.
                var hit = BlockNode.Match(chain[i] ?? "");
                if (hit.Success)
                    return hit.Groups["name"].Value.Trim();
            }
            // As a fallback, a chain with only one entry gives null, because that entry is taken
            // to be the target rather than a block.
            if (chain.Count >= 2 && !string.IsNullOrWhiteSpace(chain[chain.Count - 1]))
                return chain[chain.Count - 1].Trim();
            return null;
        }

        /// <summary>The same facts as <see cref="Lines"/>, every field that is known kept apart — for tooling.</summary>
        public JObject ToJson()
        {
            var messages = new JArray();
            foreach (var m in Messages)
            {
                // Unknown fields are still written, as JSON null, so every message object has the
                // same set of keys.
                var o = new JObject
                {
                    ["target"] = m.Target,
                    ["block"] = m.Block,
                    ["network"] = m.Network,
                    ["line"] = m.Line,
                    ["severity"] = m.Severity,
                    ["text"] = m.Text,
                    ["path"] = m.Path,
                    // always present (an empty array when none), so an empty array also means
                    // "nothing known".
                    ["kb_hits"] = new JArray(m.KnowledgeHits.Select(h => new JObject
                    {
                        ["title"] = h.Entry.Title,
                        ["entry"] = h.Entry.RelPath,
                        ["uri"] = h.Entry.Uri,
                        ["score"] = Math.Round(h.Score, 2)
                    }))
                };
                messages.Add(o);
            }
            return new JObject
            {
                ["errors"] = Errors,
                ["warnings"] = Warnings,
                ["targets"] = new JArray(Targets.Cast<object>().ToArray()),
                ["messages"] = messages
            };
        }

        // TIA's display strings carry the block kind, the area and the number: "GVL_L (GlobalDB[28])",
        // "FB_Steuerung [FB3]", "Err_Bibl_Data_Retain [UDT1]".
        private static readonly Regex BlockNode = new Regex(
            @"^(?<name>.+?)\s*[\(\[](?<kind>OB|FB|FC|DB|SFB|SFC|UDT)\s*\d*[\)\]]\s*$", RegexOptions.IgnoreCase);

        // Network and line numbers, read from the node's path: "Network <n>" / "NW <n>", or a bare number.
        private static readonly Regex NetworkLocation = new Regex(
            @"^(?:Network|NW)\s*(?<n>\d+)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only a path made entirely of digits counts as a line number. "12" matches, but "Line 12"
        /// does not.
        /// </summary>
        private static readonly Regex LineLocation = new Regex(@"^(?<n>\d+)$");
    }
}
