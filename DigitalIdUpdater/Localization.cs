using System.Globalization;
using System.Resources;
using System.Threading;

namespace DigitalIdUpdater
{
    /// <summary>
    /// Friendly wrapper over .Net "culture aware" 
    /// resource loading methods.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// The language our UI text is displayed in.
        /// </summary>
        public enum Language
        {
            /// <summary>
            /// English language
            /// </summary>
            English = 0,
            /// <summary>
            /// French language
            /// </summary>
            French
        };

        public static readonly Language language;

        static readonly ResourceManager resources;

        /// <summary>
        /// Runs once, on first use of the class, so the culture seen then fixes the language for
        /// the whole run.
        /// </summary>
        static Localization()
        {
            // Only an exact fr-CA UI culture selects French; fr-FR or any other culture falls back
            // to English.
            if (Thread.CurrentThread.CurrentUICulture.Equals(CultureInfo.GetCultureInfo("fr-CA")))
            {
                resources = new ResourceManager(typeof(FrenchLocalization));
                language = Language.French;
            }
            else
            {
                resources = new ResourceManager(typeof(EnglishLocalization));
                language = Language.English;
            }
        }

        /// <summary>
        /// Gets the localized form of a string.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetString(string key)
        {
            return resources.GetString(key);
        }
    }
}
