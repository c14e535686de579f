using System;

namespace JalroLin.Licensing
{
    /// <summary>A licence could not be checked, activated or changed; the message says what to do.</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}
