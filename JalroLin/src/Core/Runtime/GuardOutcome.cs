/*
 * Three outcomes with default underlying values Proceed 0, Attach 1, Refuse 2.
 */
namespace JalroLin.Core.Runtime
{
    public enum GuardOutcome { Proceed, Attach, Refuse }
}
