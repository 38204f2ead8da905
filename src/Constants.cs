/*
 * Named string constants in one static class, so every caller shares one spelling of each; the
 * first three values are lowercase, while the rest repeat their names.
 */
namespace zalvimex.eid.reader;

public static class Constants
{
    public const string PC_NAME = "pcname";
    public const string USER_NAME = "username";
    public const string PWD = "pwd";
    public const string REMEMBER_ME = "REMEMBER_ME";
    public const string REMEMBER_YES = "REMEMBER_YES";
    public const string REMEMBER_NO = "REMEMBER_NO";
    public const string LANGUAGE_PREFERENCE = "LANGUAGE_PREFERENCE";
    public const string PHARMACY_NAME = "PHARMACY_NAME";
}
