using System;
using System.Globalization;

namespace Torvenex
{
    /// <summary>
    /// Entry point. It does no work of its own and is kept from inlining.
    /// Types the runner references are therefore loaded only after the
    /// assembly resolver is installed.
    /// </summary>
    public static class Program
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int Main(string[] args)
        {
            // Pin the invariant culture so numbers, dates and case convert
            // the same way on every machine.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // The default culture covers threads started later; the main thread is already
            // running, so its culture is set directly.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Install BEFORE anything that references TIA Portal types runs.
            AppDomain.CurrentDomain.AssemblyResolve +=
                JalroLin.Services.OpennessResolver.OnResolve;

            try
            {
                // UTF-8 without a byte order mark, so piped output does not start with a stray
                // marker.
                Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            }
            catch
            {
                // Redirected console: keep the platform default rather than
                // aborting. Never throw on output setup.
            }

            // Runner and the verb types are first touched here, after the resolver is installed,
            // because Main is kept from inlining.
            return Runner.Execute(args);
        }
    }
}
