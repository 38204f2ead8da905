using System.IO.IsolatedStorage;
using zalvimex.eid.reader.Util;

namespace zalvimex.eid.reader.Tests;

public class LanguageManagerTests
{
    [Fact]
    public void SetLanguageSwitchesTextsAndInitializeRestoresTheSavedChoice()
    {
        int raised = 0;
        // LanguageManager is static, so the handler is removed in finally; otherwise it would keep
        // counting in later tests.
        EventHandler count = (s, e) => raised++;
        LanguageManager.LanguageChanged += count;
        try
        {
            LanguageManager.SetLanguage("fr");
            Assert.Equal(1, raised);
            Assert.Equal("Se connecter", LanguageManager.GetString("LoginButton"));
            Assert.Equal("French", LanguageManager.BackendLanguageValue);
            // SetLanguage also saves the choice under LANGUAGE_PREFERENCE.
            Assert.Equal("fr", Helper.ReadData(Constants.LANGUAGE_PREFERENCE));

            Helper.SaveData("en", Constants.LANGUAGE_PREFERENCE);
            // Initialize reads the saved preference and raises LanguageChanged again.
            LanguageManager.Initialize();
            Assert.Equal(2, raised);
            Assert.Equal("en", LanguageManager.CurrentLanguage);
            Assert.Equal("Login", LanguageManager.GetString("LoginButton"));
            Assert.Equal("English", LanguageManager.BackendLanguageValue);

            // With no saved preference, Initialize falls back to "nl" and Dutch.
            IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(Constants.LANGUAGE_PREFERENCE);
            LanguageManager.Initialize();
            Assert.Equal("nl", LanguageManager.CurrentLanguage);
            Assert.Equal("Inloggen", LanguageManager.GetString("LoginButton"));
            Assert.Equal("Dutch", LanguageManager.BackendLanguageValue);
        }
        finally
        {
            LanguageManager.LanguageChanged -= count;
        }
    }
}
