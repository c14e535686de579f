namespace JalroLin.Core.Policy
{
    /// <summary>
    /// How a host obtained a tool's confirm token. Reported with every audited gate evaluation
    /// so the audit answers "did a human take the prompt".
    /// Provider-neutral: any host reports the same domain strings.
    /// </summary>
    public static class ConfirmChannels
    {
        /// <summary>The host prompted the human out-of-band via MCP elicitation — the human-guarded path.</summary>
        public const string Elicitation = "elicitation";
        /// <summary>The human confirmed in the host UI and the model supplied the token.</summary>
        public const string OutOfBand = "out_of_band";
        /// <summary>The model supplied the token in a chat follow-up — the weakest, model-mediated channel.</summary>
        public const string InBand = "in_band";
    }
}
