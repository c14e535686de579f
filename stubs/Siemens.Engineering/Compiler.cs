// STAND-IN (see Engineering.cs): compiling. The stand-in has no code generator; compiling checks
// what a compiler first checks, that every block, tag and type an object names exists (or is one of
// the host's system blocks that JalroLin's generated code calls), and reports each miss as an error
// under the object that makes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.Compiler
{
    public interface ICompilable : IEngineeringService
    {
        CompilerResult Compile();
    }

    public enum CompilerResultState { Success, Information, Warning, Error }

    public sealed class CompilerResult
    {
        internal CompilerResult(CompilerResultMessage root)
        {
            Messages = new CompilerResultMessageComposition(new[] { root });
            State = root.State; ErrorCount = root.ErrorCount; WarningCount = root.WarningCount;
        }

        public CompilerResultState State { get; }
        public int ErrorCount { get; }
        public int WarningCount { get; }
        public CompilerResultMessageComposition Messages { get; }
    }

    public sealed class CompilerResultMessage
    {
        internal CompilerResultMessage(string path, string description, IEnumerable<CompilerResultMessage> children, bool error = false)
        {
            Path = path; Description = description;
            Messages = new CompilerResultMessageComposition(children ?? Enumerable.Empty<CompilerResultMessage>());
            ErrorCount = (error ? 1 : 0) + Messages.Sum(m => m.ErrorCount);
            WarningCount = Messages.Sum(m => m.WarningCount);
            // In this stub every message built from a finding is passed error: true and nothing
            // else adds warnings, so WarningCount is always zero and State is only Error or
            // Success, never Warning or Information. The real TIA Portal compiler also reports
            // warnings. A node with one missing tag has an ErrorCount of 1, and that count is
            // added to each parent up to the root.
            State = ErrorCount > 0 ? CompilerResultState.Error : WarningCount > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
        }

        public string Path { get; }
        public string Description { get; }
        public CompilerResultState State { get; }
        public int ErrorCount { get; }
        public int WarningCount { get; }
        public CompilerResultMessageComposition Messages { get; }
    }

    public sealed class CompilerResultMessageComposition : IEnumerable<CompilerResultMessage>
    {
        readonly List<CompilerResultMessage> _items;
        internal CompilerResultMessageComposition(IEnumerable<CompilerResultMessage> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<CompilerResultMessage> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The compiler service of a PLC program, a block or an HMI.</summary>
    internal sealed class Compiler : ICompilable
    {
        readonly object _target;
        internal Compiler(object target) { _target = target; }

        public CompilerResult Compile()
        {
            switch (_target)
            {
                case Software software:
                    return new CompilerResult(Message(software));
                case Device device:
                    return new CompilerResult(new CompilerResultMessage(device.Name, "",
                        device.AllItems().Where(i => i.Software != null).Select(i => Message(i.Software))));
                case PlcBlock block:
                    return new CompilerResult(Node(block) ?? new CompilerResultMessage(Display(block), "", null));
                default:
                    throw new NotSupportedException(_target.GetType().Name + " cannot be compiled.");
            }
        }

        static CompilerResultMessage Message(Software software)
        {
            switch (software)
            {
                case PlcSoftware plc:
                    return new CompilerResultMessage(plc.Name, "", plc.TypeGroup.AllObjects.Concat(plc.BlockGroup.AllObjects).Select(Node).Where(n => n != null));
                case HmiTarget hmi:
                    return new CompilerResultMessage(hmi.Name, "", hmi.TagFolder.AllObjects.Concat(hmi.ScreenFolder.AllObjects).Select(Node).Where(n => n != null));
                case HmiUnified.HmiSoftware unified:
                    return new CompilerResultMessage(unified.Name, "", unified.Screens.Concat<StoredObject>(unified.DiscreteAlarms).Select(Node).Where(n => n != null));
                default:
                    throw new NotSupportedException(software.GetType().Name + " cannot be compiled.");
            }
        }

        static CompilerResultMessage Node(StoredObject o)
        {
            var findings = Checks.Of(o);
            return findings.Count == 0 ? null : new CompilerResultMessage(Display(o), "",
                findings.Select(f => new CompilerResultMessage(f.Where, f.Text, null, error: true)));
        }

        /// <summary>"FC_Fill (FC1)", "UDT_Pump (UDT)": how a compiler names the object it reports on.</summary>
        static string Display(StoredObject o) =>
            o is PlcBlock b ? b.Name + " (" + b.Kind + b.Number + ")" : o is PlcType ? o.Name + " (UDT)" : o.Name;
    }

    internal sealed class Finding
    {
        internal Finding(string where, string text) { Where = where; Text = text; }
        internal string Where { get; }
        internal string Text { get; }
    }

    internal static class Checks
    {
        static readonly Regex Quoted = new Regex("\"([^\"]+)\"");
        static readonly Regex ChangeScreen = new Regex(@"ChangeScreen\('((?:[^'\\]|\\.)*)'");

        /// <summary>The host's system blocks that the built-in equipment templates call.</summary>
        static readonly HashSet<string> SystemBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TON_TIME" };

        /// <summary>The quoted type names the members of an object's interface use ("UDT_Pump", an FB of a multi-instance).</summary>
        internal static IEnumerable<string> TypesNamed(XElement root) =>
            SimaticML.Descendants(SimaticML.Child(root, "AttributeList"), "Member")
                .SelectMany(m => Quoted.Matches((string)m.Attribute("Datatype") ?? "").Cast<Match>().Select(x => x.Groups[1].Value));

        /// <summary>What an object names that its software (or, for an HMI, the project's PLCs) does not hold.</summary>
        internal static List<Finding> Of(StoredObject o)
        {
            var found = new List<Finding>();
            switch (o)
            {
                case PlcBlock block:
                {
                    var plc = (PlcSoftware)block.Folder.Software;
                    HashSet<string> tags = plc.TagNames(), blocks = plc.BlockNames(), types = plc.TypeNames();
                    foreach (var t in TypesNamed(block.Root).Where(t => !types.Contains(t) && !blocks.Contains(t)))
                        found.Add(new Finding("Interface", "Data type \"" + t + "\" is not defined."));
                    var instanceOf = SimaticML.Attribute(block.Root, "InstanceOfName");
                    if (instanceOf != null && !blocks.Contains(instanceOf))
                        found.Add(new Finding("Interface", "The block \"" + instanceOf + "\" this instance DB belongs to is not defined."));
                    var units = SimaticML.Descendants(block.Root, "SW.Blocks.CompileUnit").ToList();
                    for (var i = 0; i < units.Count; i++)
                    {
                        foreach (var access in SimaticML.Descendants(units[i], "Access").Where(a => (string)a.Attribute("Scope") == "GlobalVariable"))
                        {
                            var name = (string)SimaticML.Descendants(SimaticML.Child(access, "Symbol"), "Component").FirstOrDefault()?.Attribute("Name");
                            if (name != null && !tags.Contains(name) && !blocks.Contains(name))
                                found.Add(new Finding("Network " + (i + 1), "Tag \"" + name + "\" is not defined."));
                        }
                        foreach (var call in SimaticML.Descendants(units[i], "CallInfo"))
                        {
                            var name = (string)call.Attribute("Name");
                            if (!string.IsNullOrEmpty(name) && !blocks.Contains(name) && !SystemBlocks.Contains(name))
                                found.Add(new Finding("Network " + (i + 1), "The block \"" + name + "\" is not defined."));
                        }
                    }
                    break;
                }
                case PlcType type:
                {
                    var types = ((PlcSoftware)type.Folder.Software).TypeNames();
                    foreach (var t in TypesNamed(type.Root).Where(t => !types.Contains(t)))
                        found.Add(new Finding("", "Data type \"" + t + "\" is not defined."));
                    break;
                }
                case Hmi.Tag.TagTable table:
                {
                    var plcs = table.ProjectOf.Softwares().OfType<PlcSoftware>().ToList();
                    foreach (var tag in SimaticML.Descendants(table.Root, "Hmi.Tag.Tag"))
                    {
                        var target = FirstComponent(SimaticML.LinkName(tag, "ControllerTag"));
                        if (target != null && !plcs.Any(p => p.TagNames().Contains(target) || p.BlockNames().Contains(target)))
                            found.Add(new Finding("Tag " + SimaticML.Attribute(tag, "Name"), "The PLC tag \"" + target + "\" is not defined in any PLC of the project."));
                    }
                    break;
                }
                case HmiUnified.HmiScreen screen:
                {
                    var hmi = (HmiUnified.HmiSoftware)screen.Folder.Software;
                    HashSet<string> tags = hmi.TagNames(), screens = new HashSet<string>(hmi.Screens.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (var item in SimaticML.Child(screen.Root, "ObjectList")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        var where = SimaticML.Attribute(item, "Name");
                        foreach (var tag in item.Elements("TagDynamization").Select(d => (string)d.Attribute("Tag")).Where(t => !string.IsNullOrEmpty(t) && !tags.Contains(t)))
                            found.Add(new Finding(where, "The HMI tag \"" + tag + "\" is not defined."));
                        foreach (Match m in item.Elements("Event").SelectMany(e => ChangeScreen.Matches(e.Value).Cast<Match>()))
                            if (!screens.Contains(m.Groups[1].Value)) found.Add(new Finding(where, "The screen \"" + m.Groups[1].Value + "\" does not exist."));
                    }
                    break;
                }
                case HmiUnified.HmiDiscreteAlarm alarm:
                {
                    var hmi = (HmiUnified.HmiSoftware)alarm.Folder.Software;
                    if (!hmi.TagNames().Contains(alarm.RaisedStateTag ?? "")) found.Add(new Finding("", "The HMI tag \"" + alarm.RaisedStateTag + "\" is not defined."));
                    if (hmi.AlarmClasses.Count > 0 && hmi.AlarmClasses.Find(alarm.AlarmClass ?? "") == null)
                        found.Add(new Finding("", "The alarm class \"" + alarm.AlarmClass + "\" is not defined."));
                    break;
                }
                case Hmi.Screen.Screen screen:
                {
                    var hmi = (HmiTarget)screen.Folder.Software;
                    var hmiTags = new HashSet<string>(hmi.TagFolder.AllObjects.SelectMany(t => SimaticML.Descendants(t.Root, "Hmi.Tag.Tag"))
                        .Select(t => SimaticML.Attribute(t, "Name")).Where(n => n != null), StringComparer.OrdinalIgnoreCase);
                    foreach (var link in SimaticML.Descendants(screen.Root, "LinkList").Select(l => SimaticML.Child(SimaticML.Child(l, "Tag"), "Name")?.Value.Trim()))
                        if (!string.IsNullOrEmpty(link) && !hmiTags.Contains(link))
                            found.Add(new Finding("", "The HMI tag \"" + link + "\" is not defined."));
                    break;
                }
            }
            return found.GroupBy(f => f.Where + "\n" + f.Text).Select(g => g.First()).ToList();
        }

        /// <summary>"DB_Tank" from "\"DB_Tank\".Level", "TankLevel" from "TankLevel".</summary>
        static string FirstComponent(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            symbol = symbol.Trim();
            if (symbol.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = symbol.IndexOf('"', 1);
                return end > 1 ? symbol.Substring(1, end - 1) : symbol.Trim('"');
            }
            var dot = symbol.IndexOf('.');
            return dot < 0 ? symbol : symbol.Substring(0, dot);
        }
    }
}
