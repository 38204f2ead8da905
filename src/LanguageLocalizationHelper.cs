using CommunityToolkit.Mvvm.ComponentModel;
using zalvimex.eid.reader.Util;

namespace zalvimex.eid.reader;

/// <summary>
/// Source for XAML bindings of the form [Key]: each key reads its text in the current language.
/// </summary>
public class LanguageLocalizationHelper : ObservableObject
{
    public static LanguageLocalizationHelper Instance { get; } = new LanguageLocalizationHelper();

    public string this[string key] => LanguageManager.GetString(key);

    /// <summary>
    /// Makes every indexer binding read its text again.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged("Item[]");
    }
}
