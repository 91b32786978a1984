namespace EmeraudeAdmin;

/// <summary>The languages of the plugin's texts, chosen by the Language setting.</summary>
public enum Language { English, French }

/// <summary>
/// Picks the English or the French text of a message, after the Language setting.
/// </summary>
internal static class L
{
    /// <summary>
    /// Until the config is bound Lang is null, so English is used.
    /// </summary>
    public static bool Fr => Plugin.Lang != null && Plugin.Lang.Value == Language.French;
    public static string T(string en, string fr) => Fr ? fr : en;
}
