using System.Globalization;
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Properties;

namespace zalvimex.eid.reader.Util;

/// <summary>
/// Holds the interface language ("nl", "fr" or "en") and looks texts up in Properties.Resources.
/// </summary>
public static class LanguageManager
{
    private const string DefaultLanguage = "nl";

    public static event EventHandler LanguageChanged;

    public static string CurrentLanguage { get; private set; } = DefaultLanguage;

    /// <summary>
    /// The Models.Language name of the current language, as the backend expects it.
    /// </summary>
    public static string BackendLanguageValue => CurrentLanguage switch
    {
        "fr" => Language.French.ToString(),
        "en" => Language.English.ToString(),
        _ => Language.Dutch.ToString()
    };

    public static string GetString(string key)
    {
        return Resources.ResourceManager.GetString(key, CultureInfo.GetCultureInfo(CurrentLanguage));
    }

    /// <summary>
    /// Applies the saved language, Dutch when none is saved.
    /// </summary>
    public static void Initialize()
    {
        SetLanguage(Helper.ReadData(Constants.LANGUAGE_PREFERENCE) ?? DefaultLanguage);
    }

    public static void SetLanguage(string code)
    {
        CurrentLanguage = code;
        Helper.SaveData(code, Constants.LANGUAGE_PREFERENCE);
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}
