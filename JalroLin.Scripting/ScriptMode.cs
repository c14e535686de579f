namespace JalroLin.Scripting
{
    /// <summary>Read never commits and never saves; write commits through the transaction.</summary>
    public enum ScriptMode
    {
        Read,
        Write,
    }
}
