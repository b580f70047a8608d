using System.Collections.Generic;
using DortaRa.RxEx;

namespace DortaRa.I18N
{
    /// <summary>
    /// The texts of the current language, looked up by key.
    /// </summary>
    public class LangDict
    {
        public static LangDict Shared { get; } = new LangDict();

        Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// The language's code, as the update check sends it.
        /// </summary>
        public RxProp<string> Code { get; } = new RxProp<string>();

        public void Reset(string cultureName, Dictionary<string, string> texts)
        {
            this.texts = texts ?? new Dictionary<string, string>();
            Code.Value = cultureName;
        }

        /// <summary>
        /// The text for key, or key itself when the language has none.
        /// </summary>
        public string Get(string key) => key != null && texts.TryGetValue(key, out var text) ? text : key;
    }
}
