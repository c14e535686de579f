using System;
using JalroLin.Licensing;

namespace Torvenex
{
    /// <summary>
    /// Keeps the licence evaluation for five minutes, so repeated checks
    /// within one run do not evaluate it again. A failed evaluation is
    /// cached as an invalid licence.
    /// </summary>
    internal static class LicenseCache
    {
        private static LicenseStatus _status;
        private static DateTime _at;

        internal static LicenseStatus Current()
        {
            // The cache is process-wide and not locked; the five-minute window is measured in UTC
            // so clock changes for daylight saving do not affect it.
            if (_status == null || DateTime.UtcNow - _at > TimeSpan.FromMinutes(5))
            {
                try
                {
                    // Any exception from evaluation is turned into an Invalid status, so callers
                    // only ever see a status, never a throw.
                    _status = new LicenseManager().Evaluate();
                }
                catch (Exception ex)
                {
                    _status = new LicenseStatus
                    {
                        Mode = LicenseMode.Invalid,
                        Message = "License check failed: " + ex.Message,
                    };
                }
                // The timestamp is set on failure too, so a failing check is not retried for five
                // minutes.
                _at = DateTime.UtcNow;
            }

            return _status;
        }
    }
}
