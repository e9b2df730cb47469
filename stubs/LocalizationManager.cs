// Stand-in for LocalizationManager: loads the calling plug-in's embedded English.yml ("key: text"
// lines) into the game's Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            var assembly = Assembly.GetCallingAssembly();
            // Only the English file is read here; LocalizationManager also loads the game's
            // selected language.
            var resource = assembly.GetManifestResourceNames().Single(name => name.EndsWith("English.yml"));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            foreach (var (key, text) in new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader))
            {
                Localization.instance.AddWord(key, text);
            }
        }
    }
}
