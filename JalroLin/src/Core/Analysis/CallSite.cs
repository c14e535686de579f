using System.Collections.Generic;

namespace JalroLin.Core.Analysis
{
    /// <summary>
    /// One call site, with the actual argument bound to each parameter.
    /// </summary>
    public sealed class CallSite
    {
        /// <summary>The called block.</summary>
        public string Target;

        /// <summary>Instance CALL: the DB the FB is called on. Null when none.</summary>
        public string Instance;

        /// <summary>"FC", "FB" or "SFC" when TIA named the target's type explicitly.
        /// Null means an unqualified call, which is not the same as "FC".</summary>
        public string BlockType;

        public List<CallSiteParam> Params = new List<CallSiteParam>();
    }

    /// <summary>
    /// One actual argument at a call site.
    /// </summary>
    public sealed class CallSiteParam
    {
        /// <summary>Full dotted path including section, e.g.
        /// "Input::data[#i].isActive" or "Temp::o_calibrateThreshold[1].fromAnalogValue.value".
        /// Kept as TIA wrote it so array indices and struct members stay attributable.</summary>
        public string Name;

        /// <summary>The section the call declared for the parameter:
        /// Input, InOut, Output, Temp, InstancePara or Constant.</summary>
        public string Section;

        public string Actual;
    }

    /// <summary>
    /// One block call: target, its type and the instance it runs on.
    /// </summary>
    public sealed class BlockCall
    {
        public string Target;
        public string BlockType;
        public string Instance;
    }
}
