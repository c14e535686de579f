using System;

namespace JalroLin.Core.Policy
{
    /// <summary>A policy file cannot be read; the message names the file and the fault.</summary>
    public sealed class PolicyException : Exception
    {
        public PolicyException(string message) : base(message)
        {
        }
    }
}
