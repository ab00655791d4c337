using System;
using System.Collections.Generic;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Currently contains some utilitarian functions for parsing URLs and query strings
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Convert a query to dictionary, inserts all arguments into this into a dictionary with
        /// the key being the argument name. example:
        /// wpi://gateway/abcdef/?key=value should produce:
        /// dictionary{"key"} = "value";
        /// Argument keys are fixed with lowercase.
        /// Strings also decoded ...
        /// </summary>
        /// <param name="query">Query string to convert</param>
        /// <returns>Dictionary containing the parameters and their respective values</returns>
        public static Dictionary<string, string> ConvertQueryToDictionary(string query)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string[] pairs = query.Split('&');
            foreach (string pair in pairs)
            {
                string[] kv = pair.Split(new char[] { '=' }, 2);

                // Suppress pairs with empty keys
                if (kv.Length == 0 || kv[0] == "")
                {
                    continue;
                }
                // A key with no '=' gets the value "1", so a bare "viewonly" acts as a flag.
                string value = kv.Length > 1 ? kv[1] : "1";

                //Need to convert + to be used as spaces
                value = value.Replace('+', ' ');
                //Data is also likely to be URI encoded, such as base64 data which should be UTF-8
                dictionary[kv[0].ToLower()] = Uri.UnescapeDataString(value);
            }
            return dictionary;
        }

        public static string ExtractFromDictionary(Dictionary<string, string> dictionary, string item, string defaultValue)
        {
            // Keys are case-sensitive here; the query dictionary already stores them lower-cased.
            if (!dictionary.ContainsKey(item))
            {
                return defaultValue;
            }
            return dictionary[item];
        }

    }
}
