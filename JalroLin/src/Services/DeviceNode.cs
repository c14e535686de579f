/*
 * Holds a device tree in which each node has descriptive fields, IO address ranges and child
 * nodes; each range formats itself as a byte-sized bit-address span.
 */
using System.Collections.Generic;

namespace JalroLin.Services
{
    public class DeviceNode
    {
        public string Name;
        public string TypeIdentifier;
        public string ArticleNumber;
        public string FirmwareVersion;
        public int PositionNumber;
        public bool IsBuiltIn;
        public string SoftwareKind;
        public string SoftwareName;
        public readonly List<DeviceAddress> Addresses = new List<DeviceAddress>();
        public readonly List<DeviceNode> Children = new List<DeviceNode>();
    }

    public class DeviceAddress
    {
        public string IoType;
        public int StartAddress;
        public int Length;

        public int LengthInBytes
        {
            // Turns a bit count into whole bytes, rounding up: 9 bits gives (9+7)/8 = 2, and zero
            // or negative gives 0.
            get { return Length > 0 ? (Length + 7) / 8 : 0; }
        }

        public override string ToString()
        {
            // "Input" gives %I, "Output" gives %Q, and any other value, including null, gives a
            // bare %.
            string prefix = IoType == "Input" ? "%I" : IoType == "Output" ? "%Q" : "%";
            int lengthInBytes = LengthInBytes;
            if (lengthInBytes <= 0)
                return string.Format("{0}{1}.0", prefix, StartAddress);
            if (lengthInBytes == 1)
                return string.Format("{0}{1}.0-{2}{3}.7", prefix, StartAddress, prefix, StartAddress);
            // Runs from bit 0 of the first byte to bit 7 of the last: Input, start 4, 2 bytes
            // gives %I4.0-%I5.7.
            return string.Format("{0}{1}.0-{2}{3}.7", prefix, StartAddress, prefix, StartAddress + lengthInBytes - 1);
        }
    }
}
