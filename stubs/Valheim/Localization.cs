// Stand-in for Valheim's Localization: the game's selected language (English until the player picks another).
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
}
