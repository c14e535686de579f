using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JalroLin.Agent.Scripting;

/// <summary>
/// The script guard rail. A script runs inside the engine's TIA Portal session with the engine's permissions, so it must
/// not be able to change anything on disk, start anything, or reach the network. This walks the compiled
/// script's syntax tree, resolves every name, member access and construction to the symbol the compiler
/// bound it to, and checks that symbol against denied lists.
/// </summary>
/// <remarks>
/// The check is on the resolved symbol, never on the written text: <c>using System.IO; ... File.Delete(x)</c>
/// is caught exactly like <c>System.IO.File.Delete(x)</c>. A method is identified by its original definition,
/// an extension method by the one it was reduced from.
/// The rail is a guard, not a sandbox.
/// </remarks>
internal static class ScriptGuardRail
{
    /// <summary>The class and method a script's entry point must have.</summary>
    internal const string ScriptClass = "Script";
    internal const string EntryMethod = "Run";

    /// <summary>
    /// Each entry denies that namespace and every namespace under it.
    /// </summary>
    private static readonly (string Namespace, string Why)[] DeniedNamespaces =
    [
        ("System.Net", "network access is not allowed in scripts"),
        ("System.Reflection.Emit", "emitting code is not allowed in scripts"),
        ("System.IO.Pipes", "pipes are not allowed in scripts (they reach other processes, the engine's own pipe included)"),
        ("System.IO.MemoryMappedFiles", "memory-mapped files are not allowed in scripts"),
        ("System.IO.IsolatedStorage", "writing files is not allowed in scripts"),
        ("Microsoft.VisualBasic.FileIO", "file system access through Microsoft.VisualBasic is not allowed in scripts"),
    ];

    private static readonly Dictionary<string, string> DeniedTypes = new(StringComparer.Ordinal)
    {
        ["System.Diagnostics.Process"] = "starting or controlling processes is not allowed in scripts",
        ["System.Diagnostics.ProcessStartInfo"] = "starting processes is not allowed in scripts",
        ["Microsoft.Win32.Registry"] = "registry access is not allowed in scripts",
        ["Microsoft.Win32.RegistryKey"] = "registry access is not allowed in scripts",
        ["System.Runtime.InteropServices.Marshal"] = "native memory/interop (Marshal) is not allowed in scripts",
    };

    // The members of System.AppDomain a script may use: finding its engine's own assemblies and types is what
    // reflection is for. Loading is what is denied, through Assembly's Load/LoadFrom/LoadFile entries below.
    private static readonly string[] AllowedAppDomainMembers =
        ["CurrentDomain", "GetAssemblies", "FriendlyName", "BaseDirectory", "Id"];

    // The File members a script may use: project files are its input. Every other member writes, copies
    // or replaces a file.
    private static readonly string[] AllowedFileMembers =
    [
        "Exists", "ReadAllText", "ReadAllLines", "ReadAllBytes", "ReadLines",
        "OpenRead", "OpenText", "GetAttributes", "GetCreationTime", "GetCreationTimeUtc",
        "GetLastAccessTime", "GetLastAccessTimeUtc", "GetLastWriteTime", "GetLastWriteTimeUtc",
        "GetAccessControl",
    ];

    /// <summary>
    /// Keys are full type names as FullName builds them, without generic arity. Properties such as
    /// Task.Factory are matched by name like methods.
    /// </summary>
    private static readonly Dictionary<string, (string[] Members, string Why)[]> DeniedMembers = new(StringComparer.Ordinal)
    {
        ["System.Environment"] =
        [
            (["Exit", "FailFast"], "ending the engine process is not allowed in scripts"),
        ],

        ["System.Reflection.Assembly"] =
        [
            (["Load", "LoadFrom", "LoadFile", "LoadWithPartialName", "UnsafeLoadFrom",
              "ReflectionOnlyLoad", "ReflectionOnlyLoadFrom"],
             "loading assemblies is not allowed in scripts"),
        ],

        ["System.IO.File"] = [(["Delete", "Move", "Replace"], "deleting or moving files is not allowed in scripts")],
        ["System.IO.Directory"] =
        [
            (["Delete", "Move"], "deleting or moving folders is not allowed in scripts"),
            (["SetCurrentDirectory", "SetAccessControl", "SetCreationTime", "SetCreationTimeUtc",
              "SetLastAccessTime", "SetLastAccessTimeUtc", "SetLastWriteTime", "SetLastWriteTimeUtc"],
             "changing folders or the engine's current directory is not allowed in scripts"),
        ],
        ["System.IO.FileInfo"] =
        [
            (["Delete", "MoveTo", "Replace"], "deleting or moving files is not allowed in scripts"),
            (["Create", "CreateText", "AppendText", "OpenWrite", "Open", "CopyTo", "Encrypt",
              "Decrypt", "SetAccessControl"], WriteFileWhy),
        ],
        ["System.IO.FileSystemInfo"] = [(["Delete"], "deleting or moving files is not allowed in scripts")],
        ["System.IO.DirectoryInfo"] = [(["Delete", "MoveTo", "SetAccessControl"], "deleting or moving folders is not allowed in scripts")],
        ["System.IO.FileStream"] = [([".ctor"], "opening a file stream directly is not allowed in scripts (read with File.ReadAllText / File.OpenRead)")],

        // Scripts run on the engine's STA thread; anything off it would outlive the script or carry an
        // exception that ends the engine.
        ["System.Threading.Thread"] =
        [
            (["Abort"], "Thread.Abort is not allowed in scripts"),
            ([".ctor"], ThreadWhy),
        ],
        ["System.Threading.ThreadPool"] = [(["QueueUserWorkItem", "UnsafeQueueUserWorkItem", "RegisterWaitForSingleObject", "UnsafeRegisterWaitForSingleObject", "UnsafeQueueNativeOverlapped"], ThreadWhy)],
        ["System.Threading.Timer"] = [([".ctor"], ThreadWhy)],
        ["System.Timers.Timer"] = [([".ctor"], ThreadWhy)],
        ["System.Threading.Tasks.Task"] = [(["Run", "Factory", "Start", "ContinueWith"], ThreadWhy)],
        ["System.Threading.Tasks.TaskFactory"] = [(["StartNew", "ContinueWhenAll", "ContinueWhenAny", "FromAsync"], ThreadWhy)],
        ["System.ComponentModel.BackgroundWorker"] = [([".ctor"], ThreadWhy)],

        // COM reaches objects outside this process (a second TIA Portal, a Windows shell object).
        ["System.Type"] = [(["GetTypeFromProgID", "GetTypeFromCLSID"], "COM activation is not allowed in scripts")],
        ["System.Activator"] =
        [
            (["CreateInstanceFrom", "CreateComInstanceFrom"], "creating objects from assembly files or COM is not allowed in scripts"),
        ],

        // The engine owns the project's whole life: it supplies the one it opened, saves and closes it
        // (write mode saves after the commit, read mode never saves), and a script must not.
        ["Siemens.Engineering.Project"] =
        [
            (["Save", "SaveAs", "Close", "Archive"], "the engine saves/closes the project (write mode saves after the commit; read mode never saves)"),
        ],
        ["Siemens.Engineering.TiaPortal"] =
        [
            ([".ctor", "Dispose"],
             DisposePortalWhy),
        ],
        ["Siemens.Engineering.ProjectComposition"] = [(["Open", "OpenWithUpgrade", "Create", "Retrieve", "RetrieveWithUpgrade"], "the engine opens the project the call named; scripts must not open or create others")],
    };

    // A string parameter named like one of these is a path the method writes.
    private static readonly string[] WriteTargetParameterNames =
        ["outputFileName", "resultsFile", "destFileName", "destinationFileName",
         "destinationDirectoryName", "destinationArchiveFileName"];

    // The framework writers and trace listeners that take the path as the first argument: creating
    // one opens the file whether or not anything is ever written into it.
    private static readonly Dictionary<string, string[]> PathWriters = new(StringComparer.Ordinal)
    {
        ["System.IO.StreamWriter"] = [".ctor"],
        ["System.Xml.XmlWriter"] = ["Create"],
        ["System.Xml.XmlTextWriter"] = [".ctor"],
        ["System.Xml.XmlDocument"] = ["Save"],
        ["System.Xml.Linq.XDocument"] = ["Save"],
        ["System.Xml.Linq.XElement"] = ["Save"],
        ["System.Xml.Linq.XStreamingElement"] = ["Save"],
        ["System.Data.DataSet"] = ["WriteXml", "WriteXmlSchema"],
        ["System.Data.DataTable"] = ["WriteXml", "WriteXmlSchema"],
        ["System.Diagnostics.TextWriterTraceListener"] = [".ctor"],
        ["System.Diagnostics.DelimitedListTraceListener"] = [".ctor"],
        ["System.Diagnostics.XmlWriterTraceListener"] = [".ctor"],
    };

    // Reflection can name a type and get around every check above, so reflection over the file API
    // is denied too: a typeof of one of these, or a type name given to GetType.
    private static readonly string[] ReflectionSensitiveTypes =
        ["System.IO.File", "System.IO.FileInfo", "System.IO.FileSystemInfo", "System.IO.FileStream",
         "System.IO.StreamWriter", "System.IO.Directory", "System.IO.DirectoryInfo"];

    /// <summary>
    /// The namespaces of the Openness online, download and upload APIs. A script that uses them goes online;
    /// <see cref="OnlineUses"/> reports where.
    /// </summary>
    internal static readonly string[] OnlineNamespaces = ["Siemens.Engineering.Online", "Siemens.Engineering.Download", "Siemens.Engineering.Upload"];

    /// <summary>
    /// Symbols are matched against this list. A string literal is matched against the longer
    /// OnlineMemberNames.
    /// </summary>
    private static readonly string[] OnlineMembers = ["CompareToOnline"];

    /// <summary>The member names that count as an online access when a script writes them as a string.</summary>
    private static readonly string[] OnlineMemberNames = ["CompareToOnline", "GoOnline"];

    /// <summary>
    /// This reports where a script goes online; it does not deny anything. It returns distinct
    /// "line N: what" entries, and the list is empty when there are none.
    /// </summary>
    internal static List<string> OnlineUses(CSharpCompilation compilation, SyntaxTree tree, CancellationToken ct = default)
    {
        var model = compilation.GetSemanticModel(tree);
        var found = new List<string>();
        foreach (var node in tree.GetRoot(ct).DescendantNodesAndSelf())
        {
            ct.ThrowIfCancellationRequested();
            string? what = null;
            // a string naming an online namespace or member: reflection or late binding reaches it by name
            if (node is LiteralExpressionSyntax { } literal && literal.IsKind(SyntaxKind.StringLiteralExpression))
            {
                var text = literal.Token.ValueText;
                // Namespaces are searched for anywhere in the string, so a full type name under
                // them matches. Member names must equal the whole string.
                if (OnlineNamespaces.Any(ns => text.IndexOf(ns, StringComparison.Ordinal) >= 0)
                    || Array.IndexOf(OnlineMemberNames, text) >= 0)
                    what = $"\"{text}\"";
            }
            else if (node is SimpleNameSyntax or BaseObjectCreationExpressionSyntax)
            {
                var info = model.GetSymbolInfo(node, ct);
                what = OnlineSymbol(info.Symbol ?? info.CandidateSymbols.FirstOrDefault());
            }
            if (what is null)
                continue;
            var report = $"line {node.GetLocation().GetLineSpan().StartLinePosition.Line + 1}: {what}";
            // The same access written twice on one line is reported once.
            if (!found.Contains(report))
                found.Add(report);
        }
        return found;
    }

    private static string? OnlineSymbol(ISymbol? symbol)
    {
        // the same shapes Denied reads off a symbol's containing type (methods, extension methods through
        // their reduced form, properties, fields, events)
        INamedTypeSymbol? type;
        string? member = null;
        switch (symbol)
        {
            case INamedTypeSymbol { } named: type = named; break;
            case IMethodSymbol { } method:
                type = (method.ReducedFrom ?? method).ContainingType;
                // Constructors report the type name alone.
                member = method.MethodKind == MethodKind.Constructor ? null : method.Name;
                break;
            case IPropertySymbol { } property: type = property.ContainingType; member = property.Name; break;
            case IFieldSymbol { } field: type = field.ContainingType; member = field.Name; break;
            case IEventSymbol { } evt: type = evt.ContainingType; member = evt.Name; break;
            default: return null;
        }
        if (type is null)
            return null;
        var typeName = FullName(type.OriginalDefinition);
        var ns = type.ContainingNamespace?.ToDisplayString() ?? "";
        // any type or member of an online namespace, or an Openness member by an online name
        if (OnlineNamespaces.Any(o => ns == o || ns.StartsWith(o + ".", StringComparison.Ordinal)))
            return member is not null ? $"{typeName}.{member}" : typeName;
        // Outside the online namespaces, only members of Openness types count. A script's own
        // method named CompareToOnline is not reported.
        if (member is not null && Array.IndexOf(OnlineMembers, member) >= 0
            && ns.StartsWith("Siemens.Engineering", StringComparison.Ordinal))
            return $"{typeName}.{member}";
        return null;
    }

    private const string DisposePortalWhy = "scripts run in the engine's TIA Portal session; they must not start or dispose one";

    // dynamic binds at run time, so the rail cannot resolve what it calls.
    private const string DynamicWhy = "dynamic is not allowed in scripts (the guard rail cannot check a call it cannot bind; use the typed Openness API or GetAttribute/SetAttribute)";

    internal const string WriteFileWhy = "writing, copying or replacing files is not allowed in scripts (a script reads the project and returns a value; read files with File.ReadAllText / File.OpenRead)";

    internal const string ThreadWhy = "background threads, thread-pool work and timers are not allowed in scripts (they outlive the script, Openness objects belong to the engine's STA thread, and an unhandled exception on one ends the engine)";

    /// <summary>
    /// This returns one "line N: what — why" entry per line and reason, or just the reason when
    /// nothing is named. The entries come in tree order, and the list is empty when the script
    /// passes.
    /// </summary>
    internal static List<string> Check(CSharpCompilation compilation, SyntaxTree tree, CancellationToken ct = default)
    {
        var model = compilation.GetSemanticModel(tree);
        var found = new List<(int Line, string Why, string? What)>();

        // DescendantNodesAndSelf yields every node in the tree flat, so a continue only skips the
        // remaining checks for this one node; the nodes inside it are still visited.
        foreach (var node in tree.GetRoot(ct).DescendantNodesAndSelf())
        {
            ct.ThrowIfCancellationRequested();

            switch (node)
            {
                case UnsafeStatementSyntax:
                case FixedStatementSyntax:
                case PointerTypeSyntax:
                case FunctionPointerTypeSyntax:
                case StackAllocArrayCreationExpressionSyntax:
                    Report(node, null, "unsafe code is not allowed in scripts", found);
                    continue;
                // This uses break, not continue, so the node still reaches the extern check below.
                // An unsafe extern method gets two reports on its line, one for each reason.
                case MemberDeclarationSyntax { Modifiers: { } m } when m.Any(SyntaxKind.UnsafeKeyword):
                case LocalFunctionStatementSyntax { Modifiers: { } lm } when lm.Any(SyntaxKind.UnsafeKeyword):
                    Report(node, null, "unsafe code is not allowed in scripts", found);
                    break;
                case UsingStatementSyntax { Expression: not null } u when IsPortalExpression(u.Expression, model, ct):
                case UsingStatementSyntax { Expression: null, Declaration: { } d } when DeclaresPortal(d, model, ct):
                // UsingKeyword is a default token when the declaration has none, so the kind check
                // is what makes this a using declaration.
                case LocalDeclarationStatementSyntax { UsingKeyword: { } us } lds when us.IsKind(SyntaxKind.UsingKeyword) && DeclaresPortal(lds.Declaration, model, ct):
                    Report(node, "using", DisposePortalWhy, found);
                    break;
                case InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Name.Identifier.Text: "Dispose", Expression: { } receiver } } when IsPortalExpression(receiver, model, ct):
                case ConditionalAccessExpressionSyntax { WhenNotNull: InvocationExpressionSyntax { Expression: MemberBindingExpressionSyntax { Name.Identifier.Text: "Dispose" } } } c when IsPortalExpression(c.Expression, model, ct):
                    Report(node, "Dispose", DisposePortalWhy, found);
                    break;
                // reflection over a file API gets around Delete/Replace and the read-only rule by naming the type instead
                // of calling into it
                case TypeOfExpressionSyntax { Type: { } tn }:
                {
                    // Only named types are checked. The original definition lets a generic be
                    // matched by its definition.
                    var named = model.GetTypeInfo(tn, ct).Type as INamedTypeSymbol;
                    var full = named is null ? null : FullName(named.OriginalDefinition);
                    if (full is not null && Array.IndexOf(ReflectionSensitiveTypes, full) >= 0)
                        Report(node, $"typeof({full})",
                            "reflection over the file API is not allowed in scripts (it would get around the read-only file rules)", found);
                    break;
                }
            }

            // This continue skips the symbol checks for the extern node itself; its children are
            // still visited.
            if (node is MemberDeclarationSyntax { Modifiers: { } mods } && mods.Any(SyntaxKind.ExternKeyword)
                || node is LocalFunctionStatementSyntax { Modifiers: { } lmods } && lmods.Any(SyntaxKind.ExternKeyword)
                || node is ExternAliasDirectiveSyntax)
            {
                Report(node, null, "extern (native code) is not allowed in scripts", found);
                continue;
            }
            // `dynamic` as a written type, reported on the keyword, which is what the script contains.
            if (node is IdentifierNameSyntax { Identifier.Text: "dynamic" } dyn
                && model.GetTypeInfo(dyn, ct).Type is { TypeKind: TypeKind.Dynamic })
                Report(node, "dynamic", DynamicWhy, found);

            // A qualified name such as System.IO.File.Delete is made of simple names, so each part
            // resolves and is checked on its own. An attribute resolves to its constructor, which
            // is how DllImport is caught.
            if (node is not (SimpleNameSyntax or BaseObjectCreationExpressionSyntax or AttributeSyntax))
                continue;

            var info = model.GetSymbolInfo(node, ct);
            // When binding fails or is ambiguous, the first candidate is still checked, so a call
            // that does not resolve cleanly is not passed over.
            var symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
            if (symbol is null)
                continue;

            var problem = Denied(symbol, node, model, ct, out var what);
            if (problem is not null)
                Report(node, what, problem, found);
        }

        return found.Select(f => $"line {f.Line}: " + (f.What is null ? f.Why : f.What + " — " + f.Why)).ToList();
    }

    /// <summary>"TiaPortal portal;" or "TiaPortal portal = ...;", in either shape.</summary>
    private static bool DeclaresPortal(VariableDeclarationSyntax? d, SemanticModel model, CancellationToken ct)
    {
        if (d is null)
            return false;
        if (IsPortalType(model.GetTypeInfo(d.Type, ct).Type))
            return true;
        // A declared type of var resolves to the inferred type. A declaration typed as object or
        // an interface hides the portal, but the initializer still shows it.
        return d.Variables.Any(v => v.Initializer is not null && IsPortalExpression(v.Initializer.Value, model, ct));
    }

    /// <summary>Whether the type is TiaPortal or derives from it.</summary>
    private static bool IsPortalType(ITypeSymbol? type)
    {
        // matched by the type's full name, walking the base types
        for (var t = type as INamedTypeSymbol; t is not null; t = t.BaseType)
            if (FullName(t.OriginalDefinition) == "Siemens.Engineering.TiaPortal")
                return true;
        return false;
    }

    /// <summary>A TiaPortal-typed expression (through parentheses, casts, as and !), or the portal handed to a script.</summary>
    private static bool IsPortalExpression(ExpressionSyntax e, SemanticModel model, CancellationToken ct)
    {
        // This strips parentheses, casts, as and ! down to the innermost expression, which is left
        // in e. For example, ((TiaPortal)x!) is judged by x.
        ExpressionSyntax? x = e;
        while (x is not null)
            switch (x)
            {
                case ParenthesizedExpressionSyntax p: x = p.Expression; break;
                case CastExpressionSyntax c: x = c.Expression; break;
                case BinaryExpressionSyntax { OperatorToken.RawKind: (int)SyntaxKind.AsKeyword } b: x = b.Left; break;
                case PostfixUnaryExpressionSyntax { OperatorToken.RawKind: (int)SyntaxKind.ExclamationToken } n: x = n.Operand; break;
                default: e = x; x = null; break;
            }
        if (e is null)
            return false;
        if (IsPortalType(model.GetTypeInfo(e, ct).Type))
            return true;
        var symbol = model.GetSymbolInfo(e, ct).Symbol;
        // The portal handed to a script is recognised by member name and owner name, not by its
        // type.
        return symbol is IPropertySymbol { Name: "Portal", ContainingType: { } owner }
                 && FullName(owner) == "JalroLin.Scripting.ScriptContext"
            || symbol is IMethodSymbol { Name: "Portal", ContainingType: { Name: "Tia" } };
    }

    private static string? Denied(ISymbol symbol, SyntaxNode node, SemanticModel model, CancellationToken ct, out string? what)
    {
        what = null;
        INamedTypeSymbol? type;
        string? member = null;
        IMethodSymbol? method = null;
        switch (symbol)
        {
            case INamedTypeSymbol named: type = named; break;
            case IMethodSymbol m:
                // An extension method called in instance form is bound to its reduced form.
                // ReducedFrom gives the static definition, whose containing type is the one the
                // tables name.
                method = m.ReducedFrom ?? m; // an extension method by its definition
                type = method.ContainingType;
                // Constructors are keyed ".ctor", the same name the DeniedMembers and PathWriters
                // entries use.
                member = m.MethodKind == MethodKind.Constructor ? ".ctor" : m.Name;
                break;
            case IPropertySymbol p: type = p.ContainingType; member = p.Name; break;
            case IFieldSymbol f: type = f.ContainingType; member = f.Name; break;
            case IEventSymbol e: type = e.ContainingType; member = e.Name; break;
            default: return null;
        }
        if (type is null)
            return null;
        // The original definition is used so a constructed generic type matches the entry for its
        // definition.
        type = type.OriginalDefinition;

        var fullName = FullName(type);
        // Examples: "System.IO.File" for the type alone, "new System.IO.FileStream" for a
        // constructor, and "System.IO.File.Delete" for a member.
        what = member is null ? fullName : member == ".ctor" ? $"new {fullName}" : $"{fullName}.{member}";
        if (fullName == "System.Runtime.InteropServices.DllImportAttribute")
            return "native interop (DllImport) is not allowed in scripts";
        var ns = type.ContainingNamespace?.ToDisplayString() ?? "";
        // The "." boundary matches System.Net and the namespaces under it, such as
        // System.Net.Http, but not a sibling like System.NetX.
        foreach (var (denied, why) in DeniedNamespaces)
            if (ns == denied || ns.StartsWith(denied + ".", StringComparison.Ordinal))
                return why;

        // A denied type is rejected whatever is done with it, even a declaration that only names
        // it.
        if (DeniedTypes.TryGetValue(fullName, out var dt))
            return dt;

        // This is an allow list: every AppDomain member not listed is denied, while naming the
        // type alone (member is null) passes.
        if (fullName == "System.AppDomain" && member is not null && Array.IndexOf(AllowedAppDomainMembers, member) < 0)
            return $"AppDomain.{member} is not allowed in scripts (only CurrentDomain.GetAssemblies, to find a type by name)";

        // Members are matched by name only, so every overload of a listed name is denied.
        if (member is not null && DeniedMembers.TryGetValue(fullName, out var members))
            foreach (var (names, why) in members)
                if (names.Contains(member))
                    return why;

        // This comes after DeniedMembers so that Delete, Move and Replace keep their more specific
        // reason. Any other File member outside the allow list, such as WriteAllText or Copy, gets
        // this one.
        if (fullName == "System.IO.File" && member is not null && Array.IndexOf(AllowedFileMembers, member) < 0)
            return WriteFileWhy;

        // Only the path overloads are denied: the first parameter must be a string.
        // StreamWriter(Stream) passes, while StreamWriter(string) does not.
        if (method is not null && member is not null
            && PathWriters.TryGetValue(fullName, out var pathWriterMembers)
            && pathWriterMembers.Contains(member)
            && method.Parameters.Length > 0 && method.Parameters[0].Type.SpecialType == SpecialType.System_String)
            return WriteFileWhy;

        // outside the Openness API, a method with a string parameter named like a write target writes a file
        if (method is not null && !ns.StartsWith("Siemens.Engineering", StringComparison.Ordinal)
            && method.Parameters.Any(p => p.Type.SpecialType == SpecialType.System_String && Array.IndexOf(WriteTargetParameterNames, p.Name) >= 0))
            return WriteFileWhy;

        // `Type.GetType("System.IO.File")` reaches a denied type by name, which the symbol rules above
        // do not see.
        if (method is not null && member == nameof(GetType) && method.Parameters is [{ Type.SpecialType: SpecialType.System_String }, ..])
        {
            // This yields a value only for a compile-time constant string.
            var literal = FirstStringArgument(node, model, ct);
            if (literal is not null && NamesSensitiveType(literal))
                return $"reflection over a denied API is not allowed in scripts ({literal})";
        }

        if (fullName == "System.Activator" && member == "CreateInstance" && symbol is IMethodSymbol create)
        {
            ITypeSymbol? createType;
            if (create.IsGenericMethod)
                createType = create.TypeArguments.FirstOrDefault();
            else
            {
                // The node is the CreateInstance name. Its invocation sits above the
                // Activator.CreateInstance member access, or directly above the name when it is
                // called unqualified.
                SyntaxNode? target = node.Parent is MemberAccessExpressionSyntax { Parent: { } ma }
                    ? ma : node.Parent;
                createType = target is InvocationExpressionSyntax { } inv
                    ? FirstTypeOfArgument(inv, model, ct)
                    : null;
            }
            // Anything other than a typeof naming a type under Siemens.Engineering is denied,
            // including a Type held in a variable.
            if (createType is null || !(createType.ContainingNamespace?.ToDisplayString() ?? "").StartsWith("Siemens.Engineering", StringComparison.Ordinal))
                return "Activator.CreateInstance is allowed only as Activator.CreateInstance(typeof(<Openness type>), ...) in scripts";
        }

        return null;
    }

    /// <summary>
    /// Whether a type name a script gives to reflection names a type the rail denies: the file types, the
    /// denied types, anything under a denied namespace, and the Process and Registry types. An
    /// assembly-qualified name is matched by its type name.
    /// </summary>
    private static bool NamesSensitiveType(string literal)
    {
        // The assembly-qualified part is dropped: "System.IO.File, mscorlib" is checked as
        // "System.IO.File".
        var name = literal.Split(',')[0].Trim();
        if (Array.IndexOf(ReflectionSensitiveTypes, name) >= 0 || DeniedTypes.ContainsKey(name))
            return true;
        foreach (var (ns, _) in DeniedNamespaces)
            if (name.StartsWith(ns + ".", StringComparison.Ordinal))
                return true;
        // These are prefix matches, so Process and ProcessStartInfo, and Registry and RegistryKey,
        // are all caught.
        return name.StartsWith("System.Diagnostics.Process", StringComparison.Ordinal)
            || name.StartsWith("Microsoft.Win32.Registry", StringComparison.Ordinal);
    }

    /// <summary>The compile-time string value of the invocation's first argument, if it has one.</summary>
    private static string? FirstStringArgument(SyntaxNode node, SemanticModel model, CancellationToken ct)
    {
        // the invocation the name reference belongs to: the callee of an invocation, or of a member access
        // that is the callee of one
        InvocationExpressionSyntax? inv = null;
        // The name must be the member access's name, not its receiver, for the invocation above to
        // be the call of this method.
        if (node.Parent is MemberAccessExpressionSyntax { } ma && ma.Name == node)
            inv = ma.Parent as InvocationExpressionSyntax;
        else if (node.Parent is InvocationExpressionSyntax direct)
            inv = direct;
        var first = inv?.ArgumentList.Arguments.FirstOrDefault()?.Expression;
        if (first is null)
            return null;
        var constant = model.GetConstantValue(first, ct);
        // A constant that is not a string, a null constant included, gives null.
        return constant.HasValue ? constant.Value as string : null;
    }

    /// <summary>The type a <c>typeof(...)</c> first argument names, if the first argument is one.</summary>
    private static ITypeSymbol? FirstTypeOfArgument(InvocationExpressionSyntax inv, SemanticModel model, CancellationToken ct)
    {
        if (inv.ArgumentList.Arguments.FirstOrDefault()?.Expression is not TypeOfExpressionSyntax { Type: { } typeSyntax })
            return null;
        return model.GetTypeInfo(typeSyntax, ct).Type;
    }

    private static string FullName(INamedTypeSymbol t)
    {
        // The global namespace gives no prefix, so there is no leading dot.
        var ns = t.ContainingNamespace is null || t.ContainingNamespace.IsGlobalNamespace ? "" : t.ContainingNamespace.ToDisplayString() + ".";
        // For a nested type, the outer type's full name already starts with the same namespace
        // prefix, so the slice keeps only the outer type chain. For example, Inner nested in Outer
        // in namespace A.B: ns is "A.B.", FullName(Outer) is "A.B.Outer", the slice gives "Outer",
        // and the result is "A.B.Outer.Inner".
        var outer = t.ContainingType is null ? "" : FullName(t.ContainingType)[ns.Length..] + ".";
        // MetadataName carries the generic arity ("List`1"), and the keys in the tables above are
        // written without it, so it is cut off here.
        return ns + outer + t.MetadataName.Split('`')[0];
    }

    private static void Report(SyntaxNode node, string? what, string why, List<(int, string, string?)> found)
    {
        var line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
        var i = found.FindIndex(f => f.Item1 == line && f.Item2 == why);
        if (i < 0)
            found.Add((line, why, what));
        // one report per line and reason, keeping the longer description of what was found
        else if ((what ?? "").Length > (found[i].Item3 ?? "").Length)
            found[i] = (line, why, what);
    }
}
