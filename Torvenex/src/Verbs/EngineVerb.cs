/*
 * Runs a long-lived server that serves one client at a time on a named pipe, reading
 * newline-delimited JSON requests and answering each with frames written through EngineProtocol.
 * Run reads the options, turns on the persistent session unless --oneshot is given, optionally
 * ties its lifetime to a parent process, then loops: create a pipe, serve one connection, dispose
 * it. A shutdown request sets _stop and ends that loop. Serve gates each connection behind a hello
 * that carries the shared secret, then dispatches ops; run requests go through RunVerb, which
 * redirects the console into log frames. PersistentSession.Current is the state shared across
 * connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    /// <summary>
    /// The persistent session server: one TIA Portal + one open project over a named pipe, fed by
    /// torvenex-agent. Internal — started by the agent, not by hand.
    ///
    /// Requests are single lines of JSON (see <see cref="EngineProtocol"/>):
    ///   {id, op:"hello", secret}              -> done
    ///   {id, op:"ping"}                       -> done + status
    ///   {id, op:"status"}                     -> done + status
    ///   {id, op:"warm", project}              -> done   (warm the Portal; for Portal-only tools)
    ///   {id, op:"run", argv:[...]}            -> ("log" frames) + done {code}
    ///   {id, op:"reset"}                      -> done   (run tools on an empty project again)
    ///   {id, op:"shutdown"}                   -> done, then the server exits
    /// </summary>
    public sealed class EngineVerb : IVerb
    {
        /// <summary>
        /// Set only by a shutdown request. Serve then returns, and the accept loop in Run ends
        /// instead of opening another pipe.
        /// </summary>
        volatile bool _stop;

        public string Name => "engine";
        public string Summary => "Persistent TIA session server for torvenex-agent (named pipe; internal)";
        public string Usage => @"torvenex engine [options]

Runs a persistent TIA Portal session and serves torvenex verbs over a named pipe to
torvenex-agent. Normally started by the agent, not by hand.

OPTIONS
  --pipe <name>        Pipe name (default torvenex-engine-<flavour>-<user>).
  --idle-minutes <n>   Close project + Portal after n idle minutes (default 15).
  --parent-pid <pid>   Exit when this process exits (the agent).
  --oneshot            Do not keep TIA open: every call opens and closes (debug/fallback).

ENVIRONMENT
  TORVENEX_ENGINE_SECRET   Shared secret the client must present in its hello message.";

        public int Run(VerbArgs args, TextWriter log)
        {
            // The flavour is fixed here. It names the default pipe and appears in every status
            // reply.
            var flavour = "V21";
            var pipe = args.GetString("pipe") ?? EngineProtocol.PipeNameFor(flavour);
            // A missing variable becomes the empty string, which Serve treats as "no secret
            // agreed".
            var secret = Environment.GetEnvironmentVariable("TORVENEX_ENGINE_SECRET") ?? "";
            var idle = TimeSpan.FromMinutes(args.GetInt("idle-minutes", 15));
            var parentPid = args.GetInt("parent-pid", 0);
            // With --oneshot, both the owner recording and PersistentSession.Enable below are
            // skipped.
            var persistent = !args.HasFlag("oneshot");

            // Turn the whole path on before serving anything.
            if (persistent)
            {
                // This is recorded only when a parent pid is given. At exit, the same id is used
                // to delete the OwnedPortals entry.
                if (parentPid > 0) SessionCoordinator.PersistForEnginePid = Process.GetCurrentProcess().Id;
                PersistentSession.Enable(idle);
            }

            // The default parent-pid of 0 starts no watcher.
            if (parentPid > 0) WatchParent(parentPid);

            Console.Error.WriteLine($"[torvenex engine {flavour}] pipe={pipe} persistent={persistent} idle={idle.TotalMinutes}min pid={Process.GetCurrentProcess().Id}");

            // Each pass builds a new single-instance pipe, serves exactly one client and disposes
            // the pipe, so a dropped or rejected client frees the name for the next one. Errors
            // are logged and the loop carries on.
            while (!_stop)
            {
                using (var server = CreatePipe(pipe))
                {
                    try
                    {
                        server.WaitForConnection();
                        Serve(server, secret, flavour);
                    }
                    catch (IOException) { /* client went away */ }
                    catch (Exception ex) { Console.Error.WriteLine("[torvenex engine] connection error: " + ex.Message); }
                }
            }

            // This is reached only after a shutdown request. It disposes the session and, when
            // this engine recorded itself as owner, removes its OwnedPortals entry.
            PersistentSession.Current?.Dispose();
            if (SessionCoordinator.PersistForEnginePid is int owner) OwnedPortals.Delete(owner);
            return 0;
        }

        // ---- pipe ----

        static NamedPipeServerStream CreatePipe(string name)
        {
            // Off Windows the pipe is a socket that only its owner can open; no access rule applies.
            if (!OperatingSystem.IsWindows())
                return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly, 64 * 1024, 64 * 1024);
            // On Windows the pipe gets an explicit ACL built from an empty PipeSecurity, granting
            // full control to the current user and to LocalSystem.
            var security = new PipeSecurity();
            var user = WindowsIdentity.GetCurrent().User;
            security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
            // LocalSystem may run torvenex for the interactive user (scheduled tasks, as_system syncs).
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                                      PipeAccessRights.FullControl, AccessControlType.Allow));

            // With maxNumberOfServerInstances 1, a second client cannot connect until Run
            // recreates the pipe after the current connection ends.
            return NamedPipeServerStreamAcl.Create(
                name, PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.None,
                inBufferSize: 64 * 1024,
                outBufferSize: 64 * 1024,
                pipeSecurity: security);
        }

        // ---- protocol ----

        void Serve(Stream pipe, string secret, string flavour)
        {
            // Both directions use UTF-8 without a BOM. The writer flushes every frame and ends
            // lines with \n, so the client can split frames on newlines.
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

            // With an empty secret, the connection counts as authorised from the start. Otherwise
            // only a matching hello sets this flag.
            bool authed = string.IsNullOrEmpty(secret); // no secret agreed -> anonymous local use
            string? line;
            while (!_stop && (line = reader.ReadLine()) != null)
            {
                // Blank lines are skipped without any reply.
                if (line.Trim().Length == 0) continue;
                JObject req;
                // A line that is not JSON gets a Done with id 0 and code 64, because no id can be
                // read from it. The connection stays open.
                try { req = JObject.Parse(line); }
                catch { EngineProtocol.Write(writer, EngineProtocol.Done(0, 64, error: "unparseable request")); continue; }

                // A missing id becomes 0. A missing op becomes the empty string, which falls to
                // the default "unknown op" reply.
                long id = (long?)req["id"] ?? 0;
                var op = (string?)req["op"] ?? "";

                // A hello is accepted at any point, even after authentication, and a successful
                // one always replies with the status.
                if (op == "hello")
                {
                    if (!string.IsNullOrEmpty(secret))
                    {
                        var got = (string?)req["secret"] ?? "";
                        // A wrong or missing secret gets one error frame and then ends the
                        // connection, so the client has to reconnect.
                        if (!FixedTimeEquals(got, secret))
                        {
                            EngineProtocol.Write(writer, EngineProtocol.Done(id, 1, error: "bad secret"));
                            return; // drop the connection
                        }
                    }
                    authed = true;
                    EngineProtocol.Write(writer, EngineProtocol.Done(id, 0, Status(flavour)));
                    continue;
                }
                // Any op other than hello before authentication also gets one error frame and
                // drops the connection.
                if (!authed)
                {
                    EngineProtocol.Write(writer, EngineProtocol.Done(id, 1, error: "hello required"));
                    return;
                }

                switch (op)
                {
                    case "ping":
                    case "status":
                        EngineProtocol.Write(writer, EngineProtocol.Done(id, 0, Status(flavour)));
                        break;

                    case "reset":
                        // Without a persistent session, only the status reply is sent.
                        PersistentSession.Current?.Reset();
                        EngineProtocol.Write(writer, EngineProtocol.Done(id, 0, Status(flavour)));
                        break;

                    case "shutdown":
                        // This ends the read loop here and, once Serve returns, the accept loop in
                        // Run as well.
                        _stop = true;
                        EngineProtocol.Write(writer, EngineProtocol.Done(id, 0));
                        return;

                    case "warm":
                    {
                        var proj = (string?)req["project"];
                        try
                        {
                            // A blank or nonexistent project path becomes an error reply with code
                            // 1; the connection is not ended.
                            if (string.IsNullOrWhiteSpace(proj) || !File.Exists(proj))
                                throw new FileNotFoundException("warm: project not found: " + proj);
                            // The work callback svc => 0 does nothing, so this only opens the
                            // Portal and project inside the session, with a ten-minute limit. If
                            // Current is null the call throws, and the catch below replies with
                            // code 1.
                            PersistentSession.Current!.Run(
                                Path.GetFullPath(proj!),
                                l => EngineProtocol.Write(writer, EngineProtocol.Log(id, l)),
                                svc => 0, TimeSpan.FromMinutes(10));
                            EngineProtocol.Write(writer, EngineProtocol.Done(id, 0, Status(flavour)));
                        }
                        catch (Exception ex) { EngineProtocol.Write(writer, EngineProtocol.Done(id, 1, error: ex.Message)); }
                        break;
                    }

                    case "run":
                    {
                        var argArr = req["argv"] as JArray;
                        // A missing argv, or one that is not an array, runs the dispatcher with an
                        // empty argument list.
                        var verbArgs = argArr?.ToObject<string[]>() ?? Array.Empty<string>();
                        RunVerb(id, verbArgs, writer);
                        break;
                    }

                    default:
                        EngineProtocol.Write(writer, EngineProtocol.Done(id, 64, error: "unknown op " + op));
                        break;
                }
            }
        }

        /// <summary>
        /// Runs one verb exactly like a CLI invocation, but without letting it handle (and dispose)
        /// the persistent session: <see cref="PersistentSession.Current"/> is enabled, so every
        /// <see cref="SessionCoordinator.Run{T}"/> inside reuses it and frees it after the idle window.
        /// </summary>
        static void RunVerb(long id, string[] argv, StreamWriter writer)
        {
            // Every line the verb writes becomes a log frame tagged with the request id.
            var log = new LineCallbackWriter(line => EngineProtocol.Write(writer, EngineProtocol.Log(id, line)));
            var oldOut = Console.Out;
            var oldErr = Console.Error;
            int code;
            try
            {
                // Console output is process-wide, so verbs that write to Console directly also
                // reach the client. The previous writers are restored in finally, before the Done
                // frame is sent.
                Console.SetOut(log);
                Console.SetError(log);

                // A second engine/MCP process inside this one makes no sense.
                if (argv.Length > 0 && (argv[0] == "engine" || argv[0] == "mcp"))
                {
                    // A nested engine or mcp verb is refused with code 64, the same code the
                    // protocol uses for unknown ops.
                    log.WriteLine($"engine: refusing to run '{argv[0]}' in-process.");
                    code = 64;
                }
                else
                {
                    // The verb's return value becomes the Done code. Any exception becomes code 1,
                    // with its message logged to the client.
                    code = Runner.Dispatch(argv, log, allowDelegate: false);
                }
            }
            catch (Exception ex)
            {
                log.WriteLine("engine: " + ex.Message);
                code = 1;
            }
            finally
            {
                log.Flush();
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
            EngineProtocol.Write(writer, EngineProtocol.Done(id, code));
        }

        // ---- helpers ----

        static JObject Status(string flavour)
        {
            // persistent only reports whether a session exists. Without one, portal, project and
            // calls fall back to false, null and 0.
            var s = PersistentSession.Current;
            return new JObject
            {
                ["protocol"] = EngineProtocol.ProtocolVersion,
                ["flavour"] = flavour,
                ["pid"] = Process.GetCurrentProcess().Id,
                ["persistent"] = s != null,
                ["portal"] = s?.PortalRunning ?? false,
                ["project"] = s?.OpenProjectPath,
                ["calls"] = s?.CallCount ?? 0
            };
        }

        void WatchParent(int pid)
        {
            // When torvenex-agent goes away the Portal under it is useless: close it.
            var thread = new System.Threading.Thread(() =>
            {
                // If the process is already gone, GetProcessById throws and the catch falls
                // straight through to the shutdown steps.
                try { using var p = Process.GetProcessById(pid); p.WaitForExit(); } catch { }
                Console.Error.WriteLine("[torvenex engine] parent exited; shutting down.");
                try { PersistentSession.Current?.Dispose(); } catch { }
                // This ends the whole process from the watcher thread, whatever request is being
                // served at that moment.
                Environment.Exit(0);
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Compares without stopping at the first mismatch: each character pair is XORed and ORed
        /// into diff. For example, "ab" against "ac" gives 'b'^'c' = 1, so the result is false.
        /// Strings of different length return false at once.
        /// </summary>
        static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
