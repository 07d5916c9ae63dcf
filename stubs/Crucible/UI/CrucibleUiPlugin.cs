// Stand-in for Crucible's UI plugin (com.cyribex.crucible.ui): the language the kit's texts follow, and the kit's own texts.
using System.Collections.Generic;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.22")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        public static string Language => CyribexTranslations.GameLanguage();
    }

    public static class KitText
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["keyboard_unavailable"] = "The on-screen keyboard is not available; type with a keyboard.",
        };

        public static string Text(string key, string language) => English.TryGetValue(key, out var text) ? text : key;
    }
}
