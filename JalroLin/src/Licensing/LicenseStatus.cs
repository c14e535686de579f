namespace JalroLin.Licensing
{
    /// <summary>Snapshot of the license state, as reported to the user.</summary>
    public sealed class LicenseStatus
    {
        public LicenseMode Mode { get; set; }

        public LicenseClaims Claims { get; set; }

        /// <summary>Human-readable explanation.</summary>
        public string Message { get; set; }

        public bool Offline { get; set; }

        public bool IsActive
        {
            get { return Mode == LicenseMode.Licensed || Mode == LicenseMode.Grace; }
        }

        /// <summary>True when the status is active and the plan carries the named feature (no claims = all features).</summary>
        public bool HasFeature(string feature)
        {
            // No claims means no restriction, but only while the mode is active.
            return IsActive && (Claims == null || Claims.HasFeature(feature));
        }

        /// <summary>Write capability: the plan must list "write".</summary>
        public bool CanWrite
        {
            // Requires the "write" feature, which implies an active Licensed or Grace mode.
            get { return HasFeature("write"); }
        }

        public override string ToString()
        {
            // May be null when no message was set.
            return Message;
        }
    }
}
