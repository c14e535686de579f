using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using System;
using System.Collections.Generic;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// <see cref="IObjectModel"/> over a Siemens Openness <c>Project</c>. Held as <c>object</c> so the
    /// interface stays Siemens-free; the cast is checked once, here.
    /// </summary>
    public sealed class EngineeringObjectModel : IObjectModel
    {
        private readonly Project _project;

        public EngineeringObjectModel(object project)
        {
            var typed = project as Project;
            if (typed == null)
            {
                // The message names the actual runtime type so a wrong argument can be traced.
                throw new ArgumentException("not an Openness Project: " + (project == null ? "null" : project.GetType().FullName));
            }
            _project = typed;
            Project = new EngineeringObjectNode(_project);
        }

        public IObjectNode Project { get; }

        public IObjectNode Wrap(object value)
        {
            var engineering = value as IEngineeringObject;
            return engineering != null ? new EngineeringObjectNode(engineering) : null;
        }

        public IReadOnlyList<SoftwareTarget> Targets(PathRoot kind)
        {
            var list = new List<SoftwareTarget>();
            // software can sit on any device item, so each device's whole item tree is walked
            foreach (Device device in JalroLin.Services.DeviceEnumerator.Devices<Device>(_project))
            {
                // Device names become the Device of each target; the item tree, not only top-level
                // items, is searched.
                Walk(device.Name, device.DeviceItems, kind, list);
            }
            return list;
        }

        private static void Walk(string device, DeviceItemComposition items, PathRoot kind, List<SoftwareTarget> into)
        {
            foreach (DeviceItem item in items)
            {
                object service = EngineeringObjectNode.SoftwareOf(item);
                // Only software that is an engineering object and whose kind matches is reported;
                // unknown kinds never match.
                if (service is IEngineeringObject && KindOf(service) == kind)
                {
                    string name = null;
                    try
                    {
                        name = service.GetType().GetProperty("Name")?.GetValue(service) as string;
                    }
                    catch
                    {
                        // an unreadable name is still a usable target id — fall back to the item's own name
                    }
                    // Falls back to the device item's name when the software name cannot be read.
                    into.Add(new SoftwareTarget(name ?? item.Name, device, new EngineeringObjectNode((IEngineeringObject)service)));
                }
                if (item.DeviceItems.Count > 0)
                {
                    // a software-bearing module can itself sit under another module's slot
                    Walk(device, item.DeviceItems, kind, into);
                }
            }
        }

        private static PathRoot? KindOf(object software)
        {
            // PLC software is recognised by type; HMI software by its type name
            if (software is PlcSoftware)
            {
                return PathRoot.Plc;
            }
            string typeName = software.GetType().FullName ?? "";
            // of the non-PLC services only the HMI flavours are ours; anything else stays unknown, so a
            // new kind never gets guessed into an existing tool by accident
            if (typeName.IndexOf("Hmi", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Unified", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PathRoot.Hmi;
            }
            return null;
        }
    }
}
