namespace EvviRio;


/// <summary>Who may affect a Bratania tab. Equality compares the key and the title.</summary>
public sealed record TabOwner(string Key, string Title)
{
    /// <summary>
    /// Falls back to the key when there is no title, so the label is never empty unless the key is.
    /// </summary>
    public string Label => string.IsNullOrEmpty(Title) ? Key : Title;
}
