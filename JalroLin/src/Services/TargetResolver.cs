using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// A selector that matched nothing, or too much, throws this — and the CLI turns it into the
    /// agent contract. Silence is never an outcome: the answer is an error naming the candidates,
    /// so the caller picks again instead of proceeding on a guess.
    /// </summary>
    public sealed class TargetResolutionException : InvalidOperationException
    {
        /// <summary>AMBIGUOUS_TARGET (several things match) or NOT_FOUND (nothing does).</summary>
        public string Code { get; }

        /// <summary>What is actually there, so the caller's next call can be the right one.</summary>
        public IReadOnlyList<string> Candidates { get; }

        /// <summary>
        /// Code and Candidates are both kept on the exception, so the CLI can report the code and
        /// the list on their own without parsing the message text.
        /// </summary>
        public TargetResolutionException(string code, string message, IReadOnlyList<string> candidates)
            : base(code + ": " + message)
        {
            Code = code;
            // A null list becomes empty, so callers can enumerate Candidates without checking for
            // null.
            Candidates = candidates ?? new List<string>();
        }
    }

    /// <summary>
    /// Resolves one user-given name to one project object — the rule `torvenex target` prints, applied
    /// for real, for every downstream command.
    ///
    ///   1. nothing given  → the only candidate; several → AMBIGUOUS_TARGET naming them all
    ///      (never the first one, and never a guess).
    ///   2. a name given   → case-insensitive match on the primary name; else on the aliases.
    ///   3. several match  → AMBIGUOUS_TARGET; nothing matched → NOT_FOUND.
    ///
    /// Pure on purpose: the entity lists and their alias lists come from the live project through
    /// the Cli, but the rule itself is testable without TIA Portal.
    /// </summary>
    public static class TargetResolver
    {
        public const string Ambiguous = "AMBIGUOUS_TARGET";
        public const string NotFound = "NOT_FOUND";

        /// <summary>The option that names this kind of thing, for the error message.</summary>
        public static string OptionFor(string kind)
            => "--" + (kind ?? "target").ToLowerInvariant().Replace(' ', '-') + " <name>";

        /// <summary>
        /// The index of the one candidate selected.
        /// <paramref name="names"/>: primary names, in project order ("(unnamed)" for a missing
        /// one). <paramref name="aliases"/>: the other names by which the same object answers
        /// (folder path, type suffix) — matched only when the primary name does not.
        /// <paramref name="selector"/>: what the user typed; null/blank selects by count alone.
        /// <paramref name="kind"/>: what is being selected ("device", "cpu", "block"...), used in
        /// the messages so they name the actual thing.
        /// <paramref name="howToName"/>: overrides the "name it with --<kind>" hint when the
        /// selector spells out, that the question is from where.
        /// </summary>
        public static int Resolve(IReadOnlyList<string> names, IReadOnlyList<IEnumerable<string>> aliases, string selector, string kind, string howToName = null)
        {
            // A null names list is treated as empty, which takes the NOT_FOUND branch below
            // instead of throwing a NullReferenceException.
            names = names ?? new List<string>();
            kind = string.IsNullOrWhiteSpace(kind) ? "target" : kind;
            // The display list has the same length and order as names, so an index from the match
            // loops can also index into shown.
            var shown = names.Select(n => n ?? "(unnamed)").ToList();
            var hint = string.IsNullOrWhiteSpace(howToName) ? OptionFor(kind) : howToName;

            // An empty project fails even when no selector is given. Returning index 0 here would
            // point past the end of the list.
            if (names.Count == 0)
            {
                throw new TargetResolutionException(NotFound,
                    string.IsNullOrWhiteSpace(selector) ? $"the project has no {kind}." : $"{kind} '{selector.Trim()}' not found — the project has no {kind}.",
                    shown);
            }

            if (string.IsNullOrWhiteSpace(selector))
            {
                // The only case where an empty selector succeeds is when there is exactly one
                // candidate. With two or more, the resolver refuses to choose.
                if (names.Count == 1) return 0;
                throw new TargetResolutionException(Ambiguous,
                    $"the project has {names.Count} {kind}s ({string.Join(", ", shown)}) and none was named. " +
                    $"Name one with {hint}; torvenex never picks one for you.",
                    shown);
            }

            // Only the selector is trimmed here. Same trims each candidate itself, so " plc_1 "
            // matches "PLC_1".
            var wanted = selector.Trim();
            // exact name first: a device called "PLC_1" is not ambiguous because "PLC_10" exists too
            var byName = new List<int>();
            for (var i = 0; i < names.Count; i++)
                if (Same(names[i], wanted)) byName.Add(i);
            List<int> hits;
            // Aliases are consulted only when no primary name matches. A name that equals another
            // object's alias still resolves to its own object and does not become ambiguous.
            if (byName.Count > 0)
            {
                hits = byName;
            }
            else
            {
                var byAlias = new List<int>();
                for (var i = 0; i < names.Count; i++)
                {
                    // The alias list may be null or shorter than names. Any index without an entry
                    // has no aliases, so this never reads out of range.
                    var more = aliases != null && i < aliases.Count ? aliases[i] : null;
                    if (more != null && more.Any(x => Same(x, wanted))) byAlias.Add(i);
                }
                hits = byAlias;
            }

            if (hits.Count == 1) return hits[0];
            if (hits.Count == 0)
                throw new TargetResolutionException(NotFound,
                    $"{kind} '{wanted}' not found. {Capital(kind)}s in the project: {string.Join(", ", shown)}.", shown);
            // Two primary names that are equal apart from case end up here and produce
            // AMBIGUOUS_TARGET. The first one is never preferred.
            throw new TargetResolutionException(Ambiguous,
                $"'{wanted}' matches {hits.Count} {kind}s ({string.Join(", ", hits.Select(i => shown[i]))}). " +
                $"Name the {kind} itself with {hint}.",
                shown);
        }

        /// <summary>Generic form: pick one of <paramref name="candidates"/> by name (and aliases).</summary>
        public static T Pick<T>(IReadOnlyList<T> candidates, Func<T, string> name, Func<T, IEnumerable<string>> aliases, string selector, string kind, string howToName = null)
        {
            // The names list is built by projecting the candidates in the same order, so the index
            // returned by Resolve selects the matching candidate.
            candidates = candidates ?? new List<T>();
            var names = candidates.Select(name).ToList();
            var alias = aliases == null ? null : candidates.Select(aliases).ToList();
            return candidates[Resolve(names, alias, selector, kind, howToName)];
        }

        /// <summary>Whole-name match, ignoring case and surrounding whitespace. Never substring.</summary>
        private static bool Same(string a, string b)
            => a != null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the first character is upper-cased, for example "device" becomes "Device" at the
        /// start of the NOT_FOUND sentence.
        /// </summary>
        private static string Capital(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
