using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Exec;
using JalroLin.Core.Policy;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
    }
}
