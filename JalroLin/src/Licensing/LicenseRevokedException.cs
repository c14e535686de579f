using System;

namespace JalroLin.Licensing
{
    /// <summary>The license server refused the licence (HTTP 403/404).</summary>
    public sealed class LicenseRevokedException : Exception
    {
        /// <summary>
        /// Server is set by the thrower; RefreshAsync compares it with the stored server.
        /// </summary>
        public LicenseRevokedException(string message) : base(message)
        {
        }

        /// <summary>The server that refused the licence.</summary>
        public string Server { get; set; }
    }
}
