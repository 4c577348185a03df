// Stand-in for the localization library the updater uses: texts by key from XML dictionaries, one
// a culture (<Dictionary><Value Id="KEY" Text="..." /></Dictionary>), for the culture that
// LanguageContext holds. A key without a text gives the key itself.
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Localization.Dictionary;

namespace Localization
{
    public static class Translate
    {
        public static string Get(string key)
        {
            return LanguageDictionary.GetDictionary(LanguageContext.Instance.Culture).Translate(key) ?? key;
        }
    }

    public class LanguageContext
    {
        public static LanguageContext Instance { get; } = new LanguageContext();

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
    }

    public class TranslationManager
    {
        public static TranslationManager Instance { get; } = new TranslationManager();

        public TranslationProvider TranslationProvider { get; set; }
    }

    public class TranslationProvider
    {
        public string Application { get; set; }
    }
}

namespace Localization.Dictionary
{
    public class LanguageDictionary
    {
        /// <summary>
        /// Given for a culture without a dictionary; it holds no texts.
        /// </summary>
        public static readonly LanguageDictionary Null = new LanguageDictionary();

        private static readonly Dictionary<string, LanguageDictionary> Registered = new Dictionary<string, LanguageDictionary>();

        protected readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public static void RegisterDictionary(CultureInfo culture, LanguageDictionary dictionary)
        {
            Registered[culture.Name] = dictionary;
        }

        public static LanguageDictionary GetDictionary(CultureInfo culture)
        {
            return culture != null && Registered.TryGetValue(culture.Name, out var dictionary) ? dictionary : Null;
        }

        /// <summary>
        /// Null for a key without a text.
        /// </summary>
        public string Translate(string key)
        {
            return key != null && Texts.TryGetValue(key, out var text) ? text : null;
        }
    }

    public class XmlLanguageDictionary : LanguageDictionary
    {
        public XmlLanguageDictionary(string path)
        {
            foreach (var value in XDocument.Load(path).Root.Elements("Value"))
                Texts[(string)value.Attribute("Id")] = (string)value.Attribute("Text");
        }
    }
}
