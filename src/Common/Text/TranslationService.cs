using System;
using System.Collections.Generic;
using System.IO;

namespace Brinevex.Common.Text
{
    /// <summary>
    /// Texts by key, read from the translations file shipped in the library (one "key=text" a line).
    /// </summary>
    public static class TranslationService
    {
        private static readonly Lazy<Dictionary<string, string>> translations = new Lazy<Dictionary<string, string>>(Load);

        /// <summary>
        /// The text for the key, or the key itself when it has no text.
        /// </summary>
        public static string GetTranslation(string key)
        {
            return translations.Value.TryGetValue(key, out var text) ? text : key;
        }

        private static Dictionary<string, string> Load()
        {
            var result = new Dictionary<string, string>();

            using (var reader = new StreamReader(typeof(TranslationService).Assembly.GetManifestResourceStream("Brinevex.Common.Text.Translations.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        result[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }

            return result;
        }
    }
}
