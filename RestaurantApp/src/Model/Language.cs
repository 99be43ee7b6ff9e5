using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A language of the app's content: its id and locale (for example "pt-PT").
    /// </summary>
    public class Language
    {
        public int LanguageID { get; set; }
        public string Locale { get; set; }

        /// <summary>
        /// The languages offered; an empty list on failure.
        /// </summary>
        public static List<Language> GetLanguages(Manager manager)
        {
            try
            {
                return Utils.Deserialize<List<Language>>(manager.http.getRestResponse("api/query/GetLanguages")) ?? new List<Language>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Language->GetLanguages");
                return new List<Language>();
            }
        }
    }
}
