/*
 * Runs the environment checks against this installation's folder, adds one license check, prints
 * them all and returns the exit code that Doctor derives from the full list.
 */
using System.IO;
using JalroLin.Core.Setup;
using JalroLin.Licensing;

namespace Torvenex.Verbs
{
    /// <summary>
    /// torvenex doctor — tells, in plain words, why torvenex can or cannot work on this PC.
    /// </summary>
    public sealed class DoctorVerb : IVerb
    {
        public string Name => "doctor";
        public string Summary => "Check TIA Portal, Openness, user group, versions and license";
        public string Usage => @"torvenex doctor

Checks everything torvenex needs on this PC: Windows x64, .NET Framework 4.8, installed
TIA Portal Openness versions (V19/V21), membership of the 'Siemens TIA Openness'
group, running Portal processes, the torvenex flavours and the license.

EXIT CODES
  0  all good   2  warnings   1  at least one blocking problem";

        public int Run(VerbArgs args, TextWriter log)
        {
            // The checks are run against the folder that holds this assembly.
            var checks = Doctor.Run(new SystemDoctorEnvironment(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)));

            // License state: a trial/expired licence is information, not a torvenex failure.
            var lic = new LicenseManager().Evaluate();
            // A writable Trial license is Info and any other writable mode is Ok. A non-writable
            // license is Warn while it is still active, otherwise Info.
            checks.Add(new DoctorCheck
            {
                Name = "License",
                Status = lic.CanWrite ? (lic.Mode == LicenseMode.Trial ? CheckStatus.Info : CheckStatus.Ok)
                                      : (lic.IsActive ? CheckStatus.Warn : CheckStatus.Info),
                Detail = lic.Message
            });

            log.Write(Doctor.Format(checks));
            return Doctor.ExitCodeFor(checks);
        }
    }
}
