using System;
using System.IO;
using System.Text;
using System.Threading;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// Every state file is replaced via a unique temp file so a concurrent reader never observes a
    /// half-written document: File.Replace when the target exists, File.Move otherwise, with a
    /// short retry while a reader holds the destination.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>Strict UTF-8 without byte-order mark -- the encoding the state must round-trip everywhere.</summary>
        public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public static void WriteAllText(string path, string text)
        {
            WriteAllBytes(path, Utf8NoBom.GetBytes(text));
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // The leading dot and unique suffix keep the temp name out of "APR-*" globs and apart
            // from other writers' temp files in the same folder.
            string tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            File.WriteAllBytes(tmp, bytes);
            // The final swap is retried a bit: readers racing a writer hold the destination only for a few milliseconds.
            const int attempts = 20;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Exists and Replace are separate steps; a target deleted between them throws
                    // IOException, and the next try falls through to Move.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    break;
                }
                catch (IOException) when (attempt < attempts) { Thread.Sleep(25); }
                catch
                {
                    // On final failure the temp file is removed and the original exception
                    // rethrown; the target keeps its old content.
                    try { File.Delete(tmp); } catch { }
                    throw;
                }
            }
        }
    }
}
