namespace JalroLin.Core.Analysis;

/// <summary>
/// One symbol a block touches, with its base name, scope, access direction and where
/// the access was found.
/// </summary>
public sealed class SymbolAccess
{
    public string Symbol = null!;    // as written, e.g. 'Data.Unit1.Value' / '"Global"."Motor_3"'
    public string? Base;             // e.g. 'Data' / 'Global'; null for local symbols
    public string Scope = null!;     // global | static | inout | temp | io-edge
    public string Direction = null!; // read | write | readwrite
    /// <summary>
    /// Unconstrained text; no values are fixed here.
    /// </summary>
    public string Confidence = null!;
    public string Source = null!;    // scl | lad-operand | lad-param
}
