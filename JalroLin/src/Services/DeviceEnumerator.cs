using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JalroLin.Services
{
    /// <summary>
    /// The one place that knows where TIA Portal keeps its hardware tree: the project's top-level
    /// <c>Devices</c>, the <c>DeviceGroups</c> folders at any depth, and the ungrouped devices
    /// group with its direct sub-folders.
    /// </summary>
    public static class DeviceEnumerator
    {
        /// <summary>
        /// Every device the project places, top level first and then each sub-folder in tree order,
        /// and each device once, in the first level holding it. The walk is lazy.
        /// </summary>
        public static IEnumerable<object> All(object project)
        {
            if (project == null) yield break;

            // Reference identity is used so that two distinct devices that happen to compare equal
            // are both still listed.
            var seen = new HashSet<object>(ReferenceComparer.Instance);

            // Top-level devices are yielded first. A device also reachable through a group keeps
            // this position and is not repeated later.
            foreach (var d in Items(Get(project, "Devices")))
                if (seen.Add(d)) yield return d;

            // Depth-first, staying on one branch until it is exhausted.
            var stack = new Stack<object>(Items(Get(project, "DeviceGroups")).Reverse());
            // The stack replaces recursion, so folder depth is limited only by memory, not by the
            // call stack.
            while (stack.Count > 0)
            {
                var group = stack.Pop();
                foreach (var d in Items(Get(group, "Devices")))
                    if (seen.Add(d)) yield return d;
                // Preorder in tree order: push the children reversed, so the first subfolder is
                // expanded — and its own subtree finished — before the second is touched.
                foreach (var sub in Items(Get(group, "Groups")).Reverse())
                    stack.Push(sub);
            }

            // The ungrouped devices group: its own devices, then those of its direct sub-folders.
            var ungrouped = Get(project, "UngroupedDevicesGroup");
            // Only the direct sub-folders of the ungrouped group are visited. Anything nested
            // deeper below them is not walked.
            if (ungrouped != null)
            {
                foreach (var d in Items(Get(ungrouped, "Devices")))
                    if (seen.Add(d)) yield return d;
                foreach (var sub in Items(Get(ungrouped, "Groups")))
                    foreach (var d in Items(Get(sub, "Devices")))
                        if (seen.Add(d)) yield return d;
            }
        }

        /// <summary>Typed view of <see cref="All"/>.</summary>
        public static IEnumerable<T> Devices<T>(object project)
            => All(project).OfType<T>();

        /// <summary>One public instance property by name — null where the member is missing or
        /// its getter throws.</summary>
        private static object Get(object o, string prop)
        {
            if (o == null) return null;
            // A missing property makes the ?. chain return null. A getter that throws is caught,
            // so one unreadable node cannot abort the walk.
            try { return o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance)?.GetValue(o); }
            catch { return null; }
        }

        /// <summary>
        /// Enumerates one composition; anything that is not enumerable yields nothing instead of
        /// throwing mid-walk. Strings are excluded explicitly: a name is IEnumerable<char>.
        /// </summary>
        private static IEnumerable<object> Items(object composition)
        {
            var e = composition as System.Collections.IEnumerable;
            // A non-enumerable value yields an empty sequence instead of a cast failure.
            if (e == null || composition is string) return System.Linq.Enumerable.Empty<object>();
            return e.Cast<object>();
        }

        /// <summary>
        /// Membership is tested by reference, never by the entity's own notion of equality.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, so hashing stays
            /// consistent with the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
