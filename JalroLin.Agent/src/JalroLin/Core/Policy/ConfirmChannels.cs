namespace JalroLin.Core.Policy;

/// The confirmation transports a tool response may request.
public static class ConfirmChannels
{
    /// <summary>
    /// These strings are wire values in tool responses and must not change.
    /// </summary>
    public const string Elicitation = "elicitation";
    public const string OutOfBand = "out_of_band";
    public const string InBand = "in_band";
}
