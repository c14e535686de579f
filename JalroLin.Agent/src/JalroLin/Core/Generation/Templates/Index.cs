namespace JalroLin.Core.Generation.Templates;

/// <summary>
/// One hardware signal of an invariant (docs/io-list-design.md §5, §5.4).
/// </summary>
public sealed class TemplateSignal
{
    public string Role;                       // {Role} in the .db/.fc names
    public char Dir;                          // 'I' or 'Q'
    public string Type = "Bool";              // DataType for the tag
    public string Param;                      // name in the DB's Parameters group
    /// <summary>
    /// With Device "Pump1" and TagSuffix "Run", the tag is Pump1_Run.
    /// </summary>
    public string TagSuffix;                  // {Device}_{TagSuffix}
    public bool Required = true;
    public string Comment;
}

/// <summary>A parameter in the DB's configuration ("Parameters") group.</summary>
public sealed class TemplateParameter
{
    public string Name, Type, Default, Unit, Comment;
}

/// <summary>
/// A member of the DB's I/O interface — a value the FC reads from (inputs)
/// or drives (outputs).
/// </summary>
public sealed class TemplateMember
{
    public string Name;
    public string Type = "Bool";
    /// <summary>
    /// Only status members use this to name the parameter that holds their address.
    /// </summary>
    public string Param;                      // parameter supplying the address (status members)
    public bool Pulse;                        // command pulse
    public string Comment;
}

/// <summary>
/// A catalogue alarm id for the invariant's alarm class (§5.6). Trigger is a
/// block-local expression; null/empty means message-only. Class/Priority/Category
/// follow the templates/alarms.md catalogue.
/// </summary>
public sealed class TemplateAlarm
{
    public string Id;                         // e.g. "Axis_1_pos_timeout"
    public string Class = "Errors";           // "Errors" | "Warnings" | "Diagnostics" | a custom class
    public string Priority = "medium";        // critical|high|medium|low|info
    public string Category = "process";       // system|process|process_safety|security|operator|diagnostic
    /// <summary>
    /// Null or empty makes the alarm message-only, with no trigger.
    /// </summary>
    public string Trigger;                    // DB/FC-local expression
    public string Cause;
    public string Consequence;
    public string Action;
    public string ResponseTime;
    /// <summary>
    /// Case-insensitive keys, so "en-US" and "en-us" are the same culture.
    /// </summary>
    public Dictionary<string, string> Text = new(StringComparer.OrdinalIgnoreCase); // culture -> message
}
