using System;
using System.Text;

namespace JalroLin.Core.Policy
{
    /// <summary>The text one request is asked with.</summary>
    public sealed class ApprovalPrompt
    {
        public string Tool;
        public string Reason;
        public string Plan;

        /// <summary>The binding the approval is tied to.</summary>
        public string Binding;

        /// <summary>The text with CRLF turned into LF and every control character other than
        /// newline and tab, and every direction mark, embedding, override and isolate,
        /// replaced by '?'.</summary>
        public static string Printable(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            var sb = new StringBuilder(text.Length);
            // CRLF becomes LF first so the CR is not turned into '?' by the control-character
            // rule.
            var s = text.Replace("\r\n", "\n");
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Bidirectional marks, embeddings, overrides and isolates can reorder how the text
                // is shown, so the developer might approve something other than what will run.
                var unsafeChar = (char.IsControl(c) && c != '\n' && c != '\t')
                                 || (c >= '\u202A' && c <= '\u202E')
                                 || (c >= '\u2066' && c <= '\u2069')
                                 || c == '\u200E' || c == '\u200F';
                sb.Append(unsafeChar ? '?' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>What asking the developer returned, and over which channel.</summary>
    public sealed class ApprovalAnswer
    {
        public bool Approved;
        public bool Unavailable;
        public bool Deferred;
        public string Channel;
        public string Detail;
    }
}
