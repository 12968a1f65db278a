namespace QUADENIA.MELVERIO;

/// <summary>
/// Display hints attached as a tag to a ConfigDescription. A settings browser reads these fields
/// by name; a null field leaves its default in place.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Position of the entry within its section; higher orders are listed first.
    /// </summary>
    public int? Order;
    /// <summary>
    /// Advanced entries are listed only when the browser shows advanced settings.
    /// </summary>
    public bool? IsAdvanced;
    /// <summary>
    /// False hides the entry from the browser; it is still bound, saved and readable by code.
    /// </summary>
    public bool? Browsable;
}
