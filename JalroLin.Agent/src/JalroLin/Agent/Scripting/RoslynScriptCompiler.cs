using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using JalroLin.Scripting;

namespace JalroLin.Agent.Scripting
{
    /// <summary>
    /// Compiles a script to an IN-MEMORY assembly. The user source and the two
    /// injected sources are separate SyntaxTrees: the user's own text keeps its line numbers,
    /// and the compilation itself writes no intermediate files.
    ///
    /// Cache: JALROLIN_SCRIPT_CACHE, else
    /// %LOCALAPPDATA%\JalroLin\scripts on Windows or $XDG_CACHE_HOME/jalrolin/scripts elsewhere.
    /// Keyed by everything that shapes the closure — code, TIA Portal version, reference set
    /// and their sizes/mtimes, Roslyn version, prelude, global usings and schema — so changing
    /// any of them compiles fresh.
    /// A cache file whose contents no longer match the freshly compiled bytes is overwritten,
    /// never trusted.
    /// </summary>
    public sealed class RoslynScriptCompiler : IScriptCompiler
    {
        public const string ScriptFileName = "script.cs";
        public const int MaxCodeChars = 256 * 1024;
        public const string CacheEnv = "JALROLIN_SCRIPT_CACHE";

        internal const string GlobalUsings =
            "global using System;\n" +
            "global using System.Collections.Generic;\n" +
            "global using System.IO;\n" +
            "global using System.Linq;\n" +
            "global using System.Text;\n" +
            "global using Newtonsoft.Json.Linq;\n" +
            "global using JalroLin.Scripting;\n" +
            "global using Siemens.Engineering;\n" +
            "global using Siemens.Engineering.HW;\n" +
            "global using Siemens.Engineering.HW.Features;\n" +
            "global using Siemens.Engineering.SW;\n" +
            "global using Siemens.Engineering.SW.Blocks;\n" +
            "global using Siemens.Engineering.SW.Tags;\n" +
            "global using Siemens.Engineering.SW.Types;\n";

        static readonly CSharpParseOptions Parse = new CSharpParseOptions(LanguageVersion.CSharp12);
        static readonly ConcurrentDictionary<string, MetadataReference> References =
            new ConcurrentDictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);
        static string _prelude;

        readonly string _cacheDir;

        /// <summary>null = Default. Tests must not write %LOCALAPPDATA%, so they pass a directory.</summary>
        public RoslynScriptCompiler(string cacheDir = null) { _cacheDir = cacheDir; }

        /// <summary>
        /// The default is recomputed on each access, so environment changes take effect without a
        /// new instance.
        /// </summary>
        public string CacheDir { get { return _cacheDir ?? DefaultCacheDir(); } }

        public static string DefaultCacheDir()
        {
            // A non-blank override wins on every platform; a blank value is treated as unset.
            string env = Environment.GetEnvironmentVariable(CacheEnv);
            if (!string.IsNullOrWhiteSpace(env)) return env;
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalroLin", "scripts");
            string xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrWhiteSpace(xdg))
                xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return Path.Combine(xdg, "jalrolin", "scripts");
        }

        public static string Prelude
        {
            get
            {
                // The prelude is read once and memoised. Two threads racing here both read the
                // same resource and store equal strings.
                if (_prelude != null) return _prelude;
                using (var stream = typeof(RoslynScriptCompiler).Assembly.GetManifestResourceStream(
                    "JalroLin.Agent.Scripting.Prelude.cs"))
                using (var reader = new StreamReader(
                    stream ?? throw new InvalidOperationException("embedded script prelude missing"), Encoding.UTF8))
                    return _prelude = reader.ReadToEnd().Replace("\r\n", "\n");
            }
        }

        public ScriptCompileResult Compile(string code, string tiaVersion, CancellationToken ct = default(CancellationToken))
        {
            var result = new ScriptCompileResult { TiaVersion = tiaVersion };

            // Empty or whitespace-only input fails before any reference resolution runs.
            if (string.IsNullOrWhiteSpace(code)) return Fail(result, "TT0000", "The script is empty.");
            // The limit counts UTF-16 characters: 256 * 1024 = 262144.
            if (code.Length > MaxCodeChars)
                return Fail(result, "TT0000", $"The script is {code.Length} characters; the limit is {MaxCodeChars}.");

            string why;
            List<string> framework = ScriptReferences.Net48(out why);
            if (framework == null) return Fail(result, "TT0002", why);
            List<string> openness = ScriptReferences.Openness(tiaVersion, out string version, out why);
            if (openness == null) return Fail(result, "TT0002", why);
            // Results and the cache key report the resolved folder rather than the raw input.
            result.TiaVersion = version;       // the folder that actually resolved, not the raw input
            string newtonsoft = ScriptReferences.Newtonsoft(out why);
            if (newtonsoft == null) return Fail(result, "TT0002", why);

            string[] injected = { typeof(ScriptContext).Assembly.Location, newtonsoft };
            var references = framework.Concat(openness).Concat(injected).ToList();
            // The key uses the resolved version, so two inputs that resolve to the same folder
            // share a cache entry.
            string key = Key(code, version, references);

            // The file name shows up as the span path in diagnostics from the user tree.
            SyntaxTree user = CSharpSyntaxTree.ParseText(code, Parse, ScriptFileName, Encoding.UTF8, ct);
            var trees = new[]
            {
                user,
                CSharpSyntaxTree.ParseText(GlobalUsings, Parse, "usings.cs", Encoding.UTF8, ct),
                CSharpSyntaxTree.ParseText(Prelude, Parse, "prelude.cs", Encoding.UTF8, ct),
            };

            // AssemblyIdentityComparer.Default short-circuits to strict equality when ANY
            // reference lacks a Version — and net48 BCL ref-pack facades carry none — so it
            // cannot bind the openness wildcard '19.0.0.0'. Lineage segments must agree (so a
            // v18 core never binds a v19 TiaPortalOpenness), but Simatic.Ut's '19.0.0.0'
            // binds any v19 plugin.
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Release)
                .WithDeterministic(true)
                .WithAssemblyIdentityComparer(DesktopAssemblyIdentityComparer.Default)
                .WithSpecificDiagnosticOptions(new Dictionary<string, ReportDiagnostic>
                {
                    // Assembly version unification warnings between references.
                    ["CS1701"] = ReportDiagnostic.Suppress,
                    ["CS1702"] = ReportDiagnostic.Suppress,
                });
            // The assembly name takes the first 16 hex characters of the key, so different scripts
            // get different assembly names.
            CSharpCompilation compilation = CSharpCompilation.Create(
                "JalroLinScript_" + key.Substring(0, 16), trees, references.Select(Reference), options);

            // Guard rail checks and online-use findings run on every parsed script, even one that
            // will fail to emit, so all findings are reported together.
            result.Denied.AddRange(ScriptGuardRail.Check(compilation, user, ct));
            result.OnlineUses.AddRange(ScriptGuardRail.OnlineUses(compilation, user, ct));

            string entryProblem = EntryPointProblem(compilation, user, ct);
            // An entry-point problem belongs to no single line, so it is pinned to 1:1 in the
            // user's file.
            if (entryProblem != null)
                result.Diagnostics.Add(new ScriptDiagnostic
                { Id = "TT0001", Severity = "error", Line = 1, Column = 1, Message = entryProblem });

            using (var buffer = new MemoryStream())
            {
                EmitResult emit = compilation.Emit(buffer, cancellationToken: ct);

                // User-tree diagnostics come first; diagnostics from the injected usings/prelude
                // follow with 0/0 positions so they are never blamed on the user's lines.
                result.Diagnostics.AddRange(emit.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error
                        || (d.Severity == DiagnosticSeverity.Warning && !d.IsSuppressed))
                    .OrderBy(d => d.Location.SourceTree != user ? 1 : 0)
                    .ThenBy(d => d.Location.SourceSpan.Start)
                    .Select(d => ToDiagnostic(d, user)));

                // Compile errors, a missing entry point and guard rail denials all stop here.
                result.Ok = emit.Success && entryProblem == null && result.Denied.Count == 0;
                // Failed builds return before anything is written, so the cache only ever holds
                // assemblies that passed every check.
                if (!result.Ok) return result;

                byte[] bytes = buffer.ToArray();
                result.AssemblySha256 = Sha256(bytes);
                result.AssemblyPath = Store(Path.Combine(CacheDir, key + ".dll"), bytes, result.AssemblySha256);
            }
            return result;
        }

        /// <summary>
        /// Failures reported here have no source position, hence 0/0 rather than a user line.
        /// </summary>
        static ScriptCompileResult Fail(ScriptCompileResult r, string id, string message)
        {
            r.Ok = false;
            r.Diagnostics.Add(new ScriptDiagnostic
            { Id = id, Severity = "error", Line = 0, Column = 0, Message = message });
            return r;
        }

        /// <summary>Line/column are 1-based in the USER tree; a diagnostic in an injected
        /// tree comes back as 0/0 with its own span kept in the message, so the agent can
        /// never blame the user's line for something we injected.</summary>
        static ScriptDiagnostic ToDiagnostic(Diagnostic d, SyntaxTree user)
        {
            FileLinePositionSpan span = d.Location.GetLineSpan();
            bool inUser = d.Location.SourceTree == user;
            string message = d.GetMessage();
            // Only diagnostics with a source location get a file:line prefix; metadata and
            // reference diagnostics keep the bare message.
            if (!inUser && d.Location.IsInSource)
                message = $"[{Path.GetFileName(span.Path)}:{span.StartLinePosition.Line + 1}] {message}";
            return new ScriptDiagnostic
            {
                Id = d.Id,
                Severity = d.Severity == DiagnosticSeverity.Error ? "error" : "warning",
                Line = inUser ? span.StartLinePosition.Line + 1 : 0,
                Column = inUser ? span.StartLinePosition.Character + 1 : 0,
                Message = message,
            };
        }

        /// <summary>Exactly one public static Run(ScriptContext), on the class named Script.
        /// Returns null when it is one; otherwise the message the agent sees.</summary>
        static string EntryPointProblem(CSharpCompilation compilation, SyntaxTree user, CancellationToken ct)
        {
            SemanticModel model = compilation.GetSemanticModel(user);
            // This is null when ScriptContext cannot be resolved, and then no Run method can
            // match.
            INamedTypeSymbol context = compilation.GetTypeByMetadataName(typeof(ScriptContext).FullName);
            // Only top-level classes count. Distinct merges the parts of a partial class into one
            // symbol, so a count above one means separate classes, for example in different
            // namespaces.
            var scripts = user.GetRoot(ct).DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.ClassDeclarationSyntax>()
                .Select(c => model.GetDeclaredSymbol(c, ct)).OfType<INamedTypeSymbol>()
                .Where(s => s != null && s.Name == ScriptGuardRail.ScriptClass && s.ContainingType == null)
                .Distinct(SymbolEqualityComparer.Default).Cast<INamedTypeSymbol>().ToList();

            const string Shape = "public static class Script { public static object Run(ScriptContext ctx) { ... } }";
            if (scripts.Count == 0) return "No class named 'Script'. Declare: " + Shape;
            if (scripts.Count > 1) return "More than one class named 'Script'; keep one.";

            var runs = scripts[0].GetMembers(ScriptGuardRail.EntryMethod).OfType<IMethodSymbol>();
            // Overloads are allowed; one matching Run(ScriptContext) is enough.
            bool runnable = runs.Any(m => m.IsStatic
                && m.DeclaredAccessibility == Accessibility.Public
                && !m.IsGenericMethod
                && m.Parameters.Length == 1
                && SymbolEqualityComparer.Default.Equals(m.Parameters[0].Type, context));
            return runnable ? null
                : $"'{ScriptGuardRail.ScriptClass}' has no public static {ScriptGuardRail.EntryMethod}(ScriptContext ctx). Declare: {Shape}";
        }

        /// <summary>Keyed on what the reference set MEANS: path, length, mtime. A new
        /// TiaPortalOpenness.dll inside the same folder changes the length, so the key moves.</summary>
        static MetadataReference Reference(string path)
        {
            var info = new FileInfo(path);
            // Length and mtime are part of the id, so a replaced DLL at the same path gets a fresh
            // MetadataReference. Entries for the old file stay in the dictionary for the life of
            // the process.
            string id = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            return References.GetOrAdd(id, _ => MetadataReference.CreateFromFile(info.FullName));
        }

        static string Key(string code, string version, IEnumerable<string> files)
        {
            // The schema prefix is hashed first; changing it moves every key and orphans all
            // existing cache files.
            var sb = new StringBuilder("jalrolin-script/1\n");
            sb.Append(version).Append('\n');
            sb.Append(typeof(CSharpCompilation).Assembly.GetName().Version).Append('\n');   // Roslyn's codegen
            sb.Append(typeof(ScriptContext).Assembly.GetName().Version).Append('\n');
            // Files are sorted by name, ignoring case, so the key does not depend on the order the
            // reference lists were concatenated in.
            foreach (string f in files.OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(f);
                sb.Append(info.Name).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
            }
            // The usings and prelude are hashed as text, so editing either one invalidates the
            // cache even when the script is unchanged.
            sb.Append(GlobalUsings).Append('\n').Append(Prelude).Append('\n').Append(code);
            return Sha256(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>Publish-and-rename: a concurrent writer or reader never observes a
        /// half-written assembly. An existing file whose bytes do not hash to the expected
        /// value is replaced.</summary>
        static string Store(string path, byte[] bytes, string sha)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An existing file is reused only when its bytes hash to this build's SHA-256. An
            // unreadable or mismatched file falls through and is overwritten.
            if (File.Exists(path) && SafeSha(path) == sha) return path;

            // The random suffix gives each writer its own temp file. It sits in the same directory
            // as the target so the move is a rename on one volume.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // The rename can fail with an IOException when another writer is racing on the same
            // key. That is accepted only when the file now hashes to the expected value; any other
            // failure propagates, and the finally block still removes the temp file.
            try { File.Move(tmp, path, overwrite: true); }
            catch (IOException) when (File.Exists(path) && SafeSha(path) == sha) { }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            return path;
        }

        static string SafeSha(string path)
        {
            try { return Sha256(File.ReadAllBytes(path)); } catch { return null; }
        }

        internal static string Sha256(byte[] bytes)
        {
            // This returns 64 lowercase hex characters, the form used both for cache file names
            // and for the hash comparison in Store.
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
    }
}
