/*
 * Runs a compiled script assembly against the open TIA Portal project and records the mode, the
 * file's SHA-256, the outcome and the log in a ScriptResult. Run builds a ScriptContext from the
 * service's portal and project, loads the assembly, and has ScriptRunner find and execute its
 * entry point, either directly or inside an exclusive-access transaction. Load errors come back as
 * a failed result, while a missing project or portal throws. commitRequested ends true only after
 * a successful Write run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using JalroLin.Scripting;
using JalroLin.Services;

namespace JalroLin.Core.Scripting
{
    public static class ScriptHost
    {
        /// <summary>
        /// One label names both the exclusive-access session and the transaction.
        /// </summary>
        public const string ActivityText = "JalroLin script";

        public sealed class Options
        {
            public string AssemblyPath;
            public JObject Args;
            public ScriptMode Mode;
            /// <summary>
            /// False skips exclusive access and the transaction, so nothing the script changes can
            /// be rolled back.
            /// </summary>
            public bool UseTransaction = true;
            public CancellationToken Cancellation;
            public Action<string> Log;
            public string ProjectPath;
            public string TiaVersion;
        }

        /// <summary>
        /// Runs the loaded assembly's entry point inside an exclusive-access
        /// transaction and reports whether the mutation scope wants a commit.
        /// The host never commits a Read run.
        /// </summary>
        public static ScriptResult Run(TiaPortalService service, Options o, out bool commitRequested)
        {
            commitRequested = false;
            var result = new ScriptResult {
                Mode = o.Mode == ScriptMode.Write ? "write" : "read",
                AssemblySha256 = Sha256File(o.AssemblyPath),
            };
            var tiaPortal = service.PortalObject as TiaPortal;
            var project = service.ProjectObject as Siemens.Engineering.Project;
            if (project == null)
                throw new InvalidOperationException("No project is open.");

            var ctx = new ScriptContext(tiaPortal, project, o.Args, o.Mode,
                                        o.Log, o.Cancellation, o.ProjectPath, o.TiaVersion);

            MethodInfo entry;
            try
            {
                entry = ScriptRunner.FindEntryPoint(Assembly.LoadFrom(o.AssemblyPath));
            }
            catch (Exception ex)
            {
                ScriptRunner.Fail(result, ex);
                // These three exception types mark a failed assembly load, so the hint points at
                // the TiaVersion option.
                if (ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException)
                    result.Error += " — the script assembly could not be loaded; was it compiled for " +
                                     "Openness " + o.TiaVersion + "?";
                // The context's log is copied even when no entry point ran.
                ScriptRunner.CopyLog(ctx, result);
                return result;
            }

            if (!o.UseTransaction)
            {
                ScriptRunner.Execute(entry, ctx, result);
                commitRequested = result.Ok && o.Mode == ScriptMode.Write;
                return result;
            }

            if (tiaPortal == null)
                throw new InvalidOperationException("No TIA Portal instance is held by the session.");
            using (var access = tiaPortal.ExclusiveAccess(ActivityText))
            using (var transaction = access.Transaction(project, ActivityText))
            {
                result.Transaction = true;
                if (ScriptRunner.Execute(entry, ctx, result) && o.Mode == ScriptMode.Write)
                {
                    // Disposing the transaction at the end of the using block then commits; on any
                    // other path disposal rolls it back.
                    transaction.CommitOnDispose();
                    commitRequested = true;
                }
                // every other exit rolls the mutation scope back on Dispose
            }
            return result;
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
