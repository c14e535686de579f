using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Capabilities;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Runtime;

namespace JalroLin.Core.Selftest
{
    /// <summary>
    /// <c>torvenex selftest</c>: run the whole tool against a project the caller already owns, in order,
    /// and write a report the agent only has to read back.
    /// This runner is what executes, and it reports what it did to what.  Every step lands in the
    /// report - a step that cannot run says why ("skip") instead of going missing.
    /// The project is copied to a work root a drive below its directory, because TIA Openness
    /// rejects long paths.  The copy is the project: backup, export, build, compile.
    /// </summary>
    public static class SelftestRunner
    {
        /// <summary>Schema of the report torvenex-agent writes for the script steps; the runner checks
        /// it so a stale report from an older agent cannot masquerade as a successful run.</summary>
        public const string AgentReportSchema = "jalrolin.agent-selftest/1";

        /// <summary>A minimal function - pure, with no dependency on a style the project might
        /// not have - committed to a scratch PLC so step 23 proves the whole path: scl_lint,
        /// scl_apply, compile just this one block.  Nothing else in the project ever refers to
        /// it.</summary>
        public const string SelftestFcName = "TorvenexSelftestAdd";
        /// <summary>
        /// The text is written to disk as is, with '\n' line ends and a tab in the body. Step 23
        /// lints this exact string before it is applied.
        /// </summary>
        public const string SelftestFc =
            "FUNCTION \"TorvenexSelftestAdd\" : Void\n"
            + "{ S7_Optimized_Access := 'TRUE' }\n"
            + "VERSION : 0.1\n"
            + "   VAR_INPUT\n"
            + "      a : Int;\n"
            + "      b : Int;\n"
            + "   END_VAR\n"
            + "   VAR_OUTPUT\n"
            + "      sum : Int;\n"
            + "   END_VAR\n"
            + "\n"
            + "BEGIN\n"
            + "\t#sum := #a + #b;\n"
            + "END_FUNCTION\n";

        /// <summary>Clock of the report; replaceable so tests get stable times.</summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        /// <summary>
        /// The seven groups are read by position in step 18: 1 exported, 2 kept, 3 removed, 4 new,
        /// 5 modified, 6 no date, 7 file missing/changed. For example, "Incremental: exported 4,
        /// unchanged (kept) 120, removed 0 in 3.2 s (new 0, modified 0, no date 4, file
        /// missing/changed 0," gives 4, 120, 0, 0, 0, 4, 0. If the verb's wording changes, Match
        /// fails and step 18 fails with the output tail.
        /// </summary>
        private static readonly Regex IncrementalLine = new Regex(
            "Incremental: exported (\\d+), unchanged \\(kept\\) (\\d+), removed (\\d+) in [^(]*\\(new (\\d+), modified (\\d+), no date (\\d+), file missing/changed (\\d+)[,;]");

        // ------------------------------------------------------------------

        /// <summary>Run verb(s) exactly as the <c>torvenex</c> command line would, returning the exit
        /// code and what the verb wrote to stdout.  What the selftest records is mostly the verb's
        /// exit code - the same contract the agent follows over the command line.</summary>
        public delegate (int rc, string stdout) VerbRunner(string[] argv);

        /// <summary>Run the ladder.  Throws ArgumentException when no template is given.</summary>
        public static SelftestReport Run(SelftestOptions o, VerbRunner runVerb, TextWriter log)
        {
            if (o == null || string.IsNullOrEmpty(o.Template))
            {
                throw new ArgumentException("--template is required.");
            }
            if (runVerb == null)
            {
                throw new ArgumentNullException("runVerb");
            }
            log = log ?? TextWriter.Null;

            // UtcNow is read again for the folder name. A replaced clock in tests therefore
            // decides both the report times and the work path.
            SelftestReport rep = new SelftestReport { Template = o.Template, Flavour = SelftestReport.FlavourOf(o.Template), StartedUtc = UtcNow() };
            // The default work root is "tiaxst" at the root of the temp path's drive, which keeps
            // the project path short. The folder name is stamped to the second, so two runs
            // started in the same second share one work folder.
            string work = Path.Combine(o.WorkRoot ?? Path.Combine(Path.GetPathRoot(Path.GetTempPath()) ?? Path.GetTempPath(), "tiaxst"),
                UtcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            rep.WorkDir = work;

            string proj = null;
            string exportDir = Path.Combine(work, "export");
            string cacheDir = Path.Combine(exportDir, ".torvenex");
            string genDir = Path.Combine(work, "gen");
            BackupInfo backup = null;
            string reexport = Path.Combine(work, "export2");

            // ---- 1. doctor ------------------------------------------------
            Step("1", "doctor", new string[0], () => Ok(new[] { "doctor" }));

            // ---- 2. workspace: the copy every later step reads -------------
            Step("2", "copy template to a short path", new string[0], () =>
            {
                string src = Path.GetDirectoryName(Path.GetFullPath(o.Template));
                string dst = Path.Combine(work, "proj");
                CopyDir(src, dst);
                proj = Path.Combine(dst, Path.GetFileName(o.Template));
                // This is a margin under the long-path limit that Openness rejects. It is checked
                // after the copy, so a failing run still leaves the copy in the work folder.
                if (proj.Length > 200)
                {
                    throw new StepFailed(null, "project path too long for TIA: " + proj);
                }
                return proj;
            }, "1");

            // ---- 3. devices: what hardware the runtime owns ---------------
            Step("3", "devices", new[] { "live.devices", "live.flavours" }, () => Ok(new[] { "devices", proj }), "2");

            // ---- 4. safety: a checksummed backup that verifies ------------
            Step("4", "backup + verify zip", new[] { "safety.backup" }, () =>
            {
                // The returned BackupInfo is kept for step 16, which extracts this zip. Step 16
                // needs step 4 to pass, so backup is not null there.
                backup = ProjectBackup.Create(proj, null, log, "selftest");
                string why;
                if (!ProjectBackup.Verify(backup.ZipPath, out why))
                {
                    throw new StepFailed(null, "backup does not verify: " + why);
                }
                return backup.ZipPath;
            }, "2");

            // ---- 5. read-only export --------------------------------------
            Step("5", "export to a fresh folder", new[] { "live.export" }, () => Ok(new[] { "export", proj, exportDir }), "3");

            // ---- 6. scan: the cache the rest of the ladder reads ----------
            Step("6", "scan", new[] { "cache.scan_plc", "cache.staleness" }, () => Ok(new[] { "scan", exportDir, "--out", cacheDir }), "5");

            // ---- 7. generate equipment from the cache ---------------------
            Step("7", "generate equipment", new[] { "gen.equipment_legacy" }, () =>
            {
                string json = new JObject
                {
                    ["equipment"] = new JArray(
                        new JObject { ["kind"] = "pump", ["tag"] = "P901" },
                        new JObject { ["kind"] = "valve", ["tag"] = "V901" },
                        new JObject { ["kind"] = "motor", ["tag"] = "M901" }),
                    ["output_folder"] = genDir,
                }.ToString(Formatting.None);
                return Ok(new[] { "@tool", "generate_equipment", json, cacheDir });
            }, "6");

            // ---- 8. build dry-run, build, compile -------------------------
            Step("8", "build dry-run, build, compile", new[] { "live.build", "live.compile" }, () =>
                Ok(new[] { "build", proj, genDir, "--dry-run" }) + " | " + Ok(new[] { "build", proj, genDir }) + " | " + Ok(new[] { "compile", proj }), "7");

            // ---- 9. re-export + verify_change: change nothing meaningful --
            Step("9", "re-export + verify_change", new[] { "live.export", "cache.diff" }, () =>
            {
                string ex = Ok(new[] { "export", proj, reexport });
                string sc = Ok(new[] { "scan", reexport, "--out", Path.Combine(reexport, ".torvenex") });
                string json = new JObject
                {
                    ["baseline"] = cacheDir,
                    ["candidate"] = Path.Combine(reexport, ".torvenex"),
                    ["targets"] = new JArray("FB_*", "IDB_*", "DB_Equipment", "Equipment*"),
                }.ToString(Formatting.None);
                return ex + " | " + sc + " | " + Ok(new[] { "@tool", "verify_change", json, cacheDir });
            }, "8");

            // ---- 10. import-block round trip (reversible) -----------------
            Step("10", "import-block round trip", new[] { "live.import_block" }, () =>
            {
                // Pick the exact block file, not the first *.xml that mentions "FB_Pump".
                string blockXml = Directory.Exists(reexport) ? Directory.GetFiles(reexport, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals("FB_Pump", StringComparison.OrdinalIgnoreCase)) : null;
                if (blockXml == null)
                {
                    throw new StepFailed(null, "FB_Pump.xml not found in the re-export");
                }
                return Ok(new[] { "import-block", proj, blockXml });
            }, "9");

            // ---- 11. clean-sources: every touched artifact back to "-" ----
            Step("11", "clean-sources", new[] { "live.clean_sources" }, () => Ok(new[] { "clean-sources", proj }), "8");

            // ---- 12. project languages + HMI language import --------------
            Step("12", "project languages", new[] { "live.hmi_classic" }, () => Ok(new[] { "hmi", proj, "--languages", string.Join(",", o.Languages) }), "3");

            // ---- 13. read-only / what-if pro actions ----------------------
            Step("13", "pro actions (read-only / what-if)", new[] { "pro.libraries", "pro.alarm_texts", "pro.online" }, () =>
                // alarm-texts-export needs a text list; a scratch project has none, so reaching
                // the text-list provider is the answer, not a failure.
                 Ok(new[] { "pro", "library-list", proj }) + " | " + Ok(new[] { "pro", "online-state", proj }) + " | " + ProActionsReadOnly(), "3");

            // ---- 14. CAx (AML) import -------------------------------------
            Step("14", "CAx (AML) import", new[] { "pro.aml" }, () =>
            {
                if (!o.IncludeRisky)
                {
                    throw new SkipStep("risky step: run with --include-risky");
                }
                if (string.IsNullOrEmpty(o.AmlFile))
                {
                    throw new SkipStep("no --aml file given");
                }
                return Ok(new[] { "pro", "cax-import", proj, "--aml", o.AmlFile });
            }, "3");

            // ---- 15. PLCSIM Advanced --------------------------------------
            Step("15", "PLCSIM Advanced", new[] { "pro.plcsim" }, () =>
            {
                if (!o.PlcsimAvailable)
                {
                    throw new SkipStep("PLCSIM Advanced not installed");
                }
                // This step lists no needs, so it runs even when the copy in step 2 failed.
                return Ok(new[] { "plcsim", "list" });
            });

            // ---- 16. rollback: restore the step-4 backup and make sure ----
            //         the restored project opens
            Step("16", "restore the step-4 backup", new[] { "safety.backup" }, () =>
            {
                string restored = Path.Combine(work, "restored");
                // The target sits under this run's own work folder. ExtractToDirectory throws if
                // the files are already there, so a repeated run in a shared folder would fail
                // here.
                ZipFile.ExtractToDirectory(backup.ZipPath, restored);
                // The first file with the project's name anywhere in the extracted tree is used.
                // The order comes from the file system and is not sorted.
                string rpath = Directory.GetFiles(restored, Path.GetFileName(proj), SearchOption.AllDirectories).FirstOrDefault();
                if (rpath == null)
                {
                    throw new StepFailed(null, "restored folder has no " + Path.GetFileName(proj));
                }
                return Ok(new[] { "devices", rpath });
            }, "4");

            // ---- 17. ladder: every builtin template end to end ------------
            //         (generate -> build -> compile)
            Step("17", "every built-in template: generate, build, compile", new[] { "gen.templates", "gen.model" }, () =>
            {
                string allGen = Path.Combine(work, "templates-all");
                ModelGenerator.Result all = ModelGenerator.Generate(ModelGenerator.AllBuiltinsModel(), TemplateLibrary.Builtin, new ModelGenerator.Options { Batch = "selftest" });
                if (!all.Ok)
                {
                    throw new StepFailed(null, "model_generate: " + string.Join("; ", all.Problems));
                }
                foreach (KeyValuePair<string, string> f in all.Files)
                {
                    // Generated file keys use '/', which is turned into the platform separator
                    // before writing.
                    string p = Path.Combine(allGen, f.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllText(p, f.Value);
                }
                return Ok(new[] { "build", proj, allGen }) + " | " + Ok(new[] { "compile", proj });
            }, "8");

            // ---- 18. incremental export: a second pass changes nothing ----
            Step("18", "incremental export: a second run keeps every dated artifact", new[] { "live.export_incremental" }, () =>
            {
                string incDir = Path.Combine(work, "export-inc");
                StrictOk(new[] { "export", proj, incDir, "--incremental" });
                string second = StrictOk(new[] { "export", proj, incDir, "--incremental" });
                Match m = IncrementalLine.Match(second);
                if (!m.Success)
                {
                    throw new StepFailed(null, "the second export printed no 'Incremental:' summary: " + Tail(second));
                }

                int Count(int g) => int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                int exported = Count(1), kept = Count(2), removed = Count(3), iNew = Count(4), modified = Count(5), undated = Count(6), missingOrChanged = Count(7);
                // An unchanged project must report zero new, modified, missing/changed and removed
                // items, and must keep at least one. With kept 0 the first run exported nothing to
                // compare against, so a clean-looking count would prove nothing. Exported and
                // undated may be non-zero and only go into the detail.
                if (iNew + modified + missingOrChanged + removed != 0 || kept == 0)
                {
                    throw new StepFailed(null, $"an unchanged project re-exported changes: new {iNew}, modified {modified}, "
                        + $"file missing/changed {missingOrChanged}, removed {removed}, kept {kept}");
                }
                return $"second run: 0 changed, kept {kept}, exported {exported} that carry no date ({undated} undated block/table/type; "
                    + "watch tables, external sources and HMI are always exported), removed 0";
            }, "3");

            // ---- 19. project lifecycle: create, archive, retrieve --------
            Step("19", "project create, archive, retrieve into a new folder", new[] { "live.project_lifecycle" }, () =>
            {
                string ext = Path.GetExtension(proj);
                string newProj = Path.Combine(work, "created", "TorvenexNew", "TorvenexNew" + ext);
                // The archive extension is ".zap" plus the project extension from its fourth
                // character on. For example, ".ap17" becomes ".zap17". An extension shorter than
                // three characters makes Substring throw, and Step records that as a fail.
                string archive = Path.Combine(work, "archive", Path.GetFileNameWithoutExtension(proj) + ".zap" + ext.Substring(3));
                string retrieveDir = Path.Combine(work, "retrieved");
                Directory.CreateDirectory(Path.GetDirectoryName(archive));

                string create = Ok(new[] { "project", "create", newProj });
                string arch = Ok(new[] { "project", "archive", proj, "--out=" + archive });
                if (!File.Exists(archive))
                {
                    throw new StepFailed(null, "archive reported success but " + archive + " does not exist");
                }
                string retrieve = Ok(new[] { "project", "retrieve", archive, "--out-dir=" + retrieveDir });
                // The list is sorted ordinally so the same retrieved project is picked each run
                // when several match.
                string again = Directory.Exists(retrieveDir) ? Directory.GetFiles(retrieveDir, "*" + ext, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
                if (again == null)
                {
                    throw new StepFailed(null, "retrieve reported success but no " + ext + " project is in " + retrieveDir);
                }
                return create + " | " + arch + " | " + retrieve + " | " + Ok(new[] { "devices", again });
            }, "3");

            // ---- 20. Openness explorer: browse composition, get property --
            Step("20", "Openness explorer: browse and get the PLC", new[] { "work.openness_explorer" }, () =>
            {
                string browse = StrictOk(new[] { "openness", proj, "browse", "--path=plc:", "--depth=1" });
                // A PLC browse that lacks the BlockGroup composition means the path did not
                // resolve to the PLC, even though the verb exited 0.
                if (browse.IndexOf("BlockGroup", StringComparison.Ordinal) < 0)
                {
                    throw new StepFailed(null, "browse plc: did not list the BlockGroup composition: " + Tail(browse));
                }
                string get = StrictOk(new[] { "openness", proj, "get", "--path=plc:@Name" });
                return Tail(browse, 120) + " | " + Tail(get, 120);
            }, "3");

            // ---- 21. C# scripts: ride along on the agent queue ------------
            Step("21", "C# scripts: read mode rolls back, write mode commits (torvenex-agent)",
                new[] { "scripts.run" },
                () => AgentScripts("scripts"), "3");

            // ---- 22. every built-in extension: compiles; read-only ones run
            Step("22", "every built-in script extension compiles; the read-only ones run (torvenex-agent)",
                new[] { "ai.extension_pack", "extensions.run" },
                () => AgentScripts("extensions"), "3");

            // ---- 23. the closed sources -> compile loop, scoped -----------
            Step("23", "scl_lint, scl_apply of a tiny FC, compile of that block only",
                new[] { "gen.scl_lint", "live.scl_apply", "live.compile_scoped" }, () =>
            {
                // Lint first, as the authoring contract requires: the FC below must be a clean
                // finding, so a style warning in it would be the selftest's own bug.
                SclLintResult lint = SclSelfCheck.Lint(SelftestFc, false);
                // Warnings count as well as errors. The FC is a fixed text, so any finding comes
                // from the FC or the linter, not from the project.
                if (lint.Errors + lint.Warnings > 0)
                {
                    throw new StepFailed(null, "the selftest FC does not lint clean: " + lint.Render());
                }

                string fcFile = Path.Combine(work, SelftestFcName + ".scl");
                File.WriteAllText(fcFile, SelftestFc);

                string applied = StrictOk(new[] { "scl-apply", proj, fcFile, "--result-json=" + Path.Combine(work, "scl-apply.json") });
                // Compile must reference the one block, not the project.
                string compiled = StrictOk(new[] { "compile", proj, "--block=" + SelftestFcName, "--result-json=" + Path.Combine(work, "compile-block.json") });
                return "lint clean | " + Tail(applied, 300) + " | " + Tail(compiled, 300);
            }, "3");

            rep.FinishedUtc = UtcNow();
            return rep;

            // Run one step unless a step it needs did not pass; record it in the report.
            SelftestStep Step(string id, string name, string[] caps, Func<string> body, params string[] needs)
            {
                SelftestStep step = new SelftestStep { Id = id, Name = name, Capabilities = caps };
                // Each id in needs is looked up in the report, so a step can only depend on one
                // recorded earlier. A needed step that ended "skip" or "fail" blocks this one.
                // Exit 2 ("PARTIAL") still leaves the step as "pass", because Ok returns normally.
                SelftestStep blocker = needs.Select(n => rep.Step(n)).FirstOrDefault(s => s == null || s.Status != "pass");
                Stopwatch watch = Stopwatch.StartNew();
                if (blocker != null)
                {
                    step.Status = "skip";
                    step.Detail = "needs step " + (blocker.Id ?? "?") + " (" + blocker.Name + ") to pass";
                }
                else
                {
                    log.WriteLine("[selftest " + id + "] " + name + " ...");
                    try
                    {
                        step.Detail = body();
                        // The status is still unset here, so a body that returns normally passes.
                        step.Status = step.Status ?? "pass";
                    }
                    catch (SkipStep skip)
                    {
                        step.Status = "skip";
                        step.Detail = skip.Message;
                    }
                    catch (StepFailed failed)
                    {
                        step.Status = "fail";
                        step.Detail = failed.Message;
                        step.Exit = failed.Exit;
                    }
                    catch (Exception error)
                    {
                        step.Status = "fail";
                        step.Detail = error.GetType().Name + ": " + error.Message;
                    }
                }
                // Skipped steps also get a duration, which is near zero.
                step.DurationMs = watch.ElapsedMilliseconds;
                log.WriteLine("[selftest " + id + "] " + step.Status.ToUpperInvariant() + " " + step.Detail);
                rep.Steps.Add(step);
                return step;
            }

            // Exit 0 passes, exit 2 passes as partial; anything else fails the step.
            string Ok(params string[] argv)
            {
                var (rc, so) = runVerb(argv);
                if (rc == 0)
                {
                    return Tail(so);
                }
                if (rc == 2)
                {
                    return "PARTIAL (exit 2): " + Tail(so);
                }
                // Only the first two arguments name the command in the message, for example "'pro
                // library-list'". Paths and JSON stay out of it.
                throw new StepFailed(rc, string.Format("'{0}' exit {1}: {2}", string.Join(" ", argv.Take(2)), rc, Tail(so)));
            }

            // Only exit 0 passes; returns the whole stdout for the caller to read.
            string StrictOk(params string[] argv)
            {
                var (rc, so) = runVerb(argv);
                if (rc != 0)
                {
                    throw new StepFailed(rc, string.Format("'{0}' exit {1}: {2}", string.Join(" ", argv.Take(2)), rc, Tail(so)));
                }
                // Null output becomes "" so callers can search it without checking.
                return so ?? "";
            }

            string ProActionsReadOnly()
            {
                var (rc, so) = runVerb(new[] { "pro", "alarm-texts-export", proj, "--xlsx", Path.Combine(work, "alarm-texts.xlsx") });
                // The missing-text-list message is only honoured on a real failure exit. On exits
                // 0 and 2 the verb's own output is reported instead.
                if (rc != 0 && rc != 2 && (so ?? "").IndexOf("There is no text list", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "alarm-texts-export reached the text-list provider; the scratch PLC has no text list to export";
                }
                if (rc == 0)
                {
                    return Tail(so);
                }
                if (rc == 2)
                {
                    return "PARTIAL (exit 2): " + Tail(so);
                }
                throw new StepFailed(rc, string.Format("'pro alarm-texts-export' exit {0}: {1}", rc, Tail(so)));
            }

            // Steps 21 and 22: torvenex-agent runs one part of the script selftest on the copy and
            // writes its own report, which is read back here.
            string AgentScripts(string part)
            {
                if (!o.AgentAvailable)
                {
                    throw new SkipStep("torvenex-agent was not found beside torvenex (it compiles the scripts)");
                }
                string outFile = Path.Combine(work, "agent-" + part + ".json");
                // A report left by an earlier run would otherwise be read back as this run's
                // result.
                if (File.Exists(outFile))
                {
                    File.Delete(outFile);
                }
                var (rc, so) = runVerb(new[] { "@agent", "selftest-scripts", "--part=" + part, "--project=" + proj, "--out=" + outFile });
                // The agent's exit code is not trusted on its own. The report file decides the
                // outcome, and rc only goes into the failure text.
                if (!File.Exists(outFile))
                {
                    throw new StepFailed(rc, "torvenex-agent selftest-scripts --part=" + part + " exit " + rc + " without a report: " + Tail(so));
                }
                JObject agentRep = JObject.Parse(File.ReadAllText(outFile));
                // A missing or different schema fails the step, whatever status the file claims.
                if ((string)agentRep["schema"] != AgentReportSchema)
                {
                    throw new StepFailed(rc, "unexpected agent report schema " + (string)agentRep["schema"]);
                }
                string detail = (string)agentRep["detail"] ?? "";
                switch ((string)agentRep["status"])
                {
                    case "pass":
                        return detail;
                    case "skip":
                        throw new SkipStep(detail);
                    default:
                        // Any status other than "pass" or "skip", including a missing one, fails
                        // the step.
                        throw new StepFailed(rc, detail.Length > 0 ? detail : Tail(so));
                }
            }
        }

        /// <summary>Write the report to <paramref name="reportPath"/> (when given) and as
        /// latest-&lt;flavour&gt;.json in the selftest folder; returns the files written.</summary>
        public static List<string> Save(SelftestReport rep, string reportPath, string selftestDir = null)
        {
            List<string> written = new List<string>();
            string json = rep.ToJson().ToString(Formatting.Indented);
            if (!string.IsNullOrEmpty(reportPath))
            {
                File.WriteAllText(reportPath, json);
                written.Add(reportPath);
            }
            // With no directory given and none from the registry, only reportPath is written.
            selftestDir = selftestDir ?? CapabilityRegistry.SelftestDir;
            if (selftestDir != null)
            {
                Directory.CreateDirectory(selftestDir);
                string latest = Path.Combine(selftestDir, "latest-" + rep.Flavour + ".json");
                File.WriteAllText(latest, json);
                written.Add(latest);
                // This is called only after the latest file exists.
                CapabilityRegistry.Reset();
            }
            return written;
        }

        /// <summary>The last three lines of a verb's output, joined, at most <paramref name="max"/> characters.</summary>
        private static string Tail(string s, int max = 300)
        {
            // For example, output "a\r\nb\r\nc\r\nd" becomes "b / c / d". If that is longer than
            // max, only its last max characters are kept, so the start can be cut mid-word.
            s = (s ?? "").Trim().Replace("\r", "");
            string[] lines = s.Split('\n');
            string last = string.Join(" / ", lines.Skip(Math.Max(0, lines.Length - 3)));
            if (last.Length <= max)
            {
                return last;
            }
            return last.Substring(last.Length - max);
        }

        /// <summary>Copy a project folder, leaving out earlier backups.</summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                // The relative path is everything after src. src comes from GetDirectoryName, so
                // it has no trailing separator, and the separator left at the front is trimmed
                // off.
                Directory.CreateDirectory(Path.Combine(dst, dir.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            }
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The filter matches anywhere in the relative path, so files under a folder whose
                // name contains "_torvenex_backup_" are left out too. Empty directories are still
                // created above. Existing files in dst are overwritten.
                if (rel.IndexOf("_torvenex_backup_", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    File.Copy(file, Path.Combine(dst, rel), true);
                }
            }
        }

        // ------------------------------------------------------------------

        /// <summary>A step that cannot run for a reason that is not a bug (a Pro-only verb on an
        /// Advanced build, a file that was not given): recorded as "skip" with the reason, and it
        /// does not fail the selftest.</summary>
        private sealed class SkipStep : Exception
        {
            public SkipStep(string m) : base(m) { }
        }

        private sealed class StepFailed : Exception
        {
            public readonly int? Exit;
            public StepFailed(int? exit, string m) : base(m) { Exit = exit; }
        }
    }
}
