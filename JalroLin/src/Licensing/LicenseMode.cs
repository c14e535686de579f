namespace JalroLin.Licensing
{
    /// <summary>How the licence on this PC stands.</summary>
    public enum LicenseMode
    {
        Unlicensed,
        Trial,
        Licensed,
        Grace,
        Expired,
        Invalid,
    }
}
