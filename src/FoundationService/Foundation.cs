using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DORREVEX.DF.FoundationService
{
    public static class DfContextHelper
    {
        /// <summary>
        /// The folder for the case's temporary files, made on first use.
        /// </summary>
        public static string CaseTempDir
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DORREVEX", "CaseTemp")).FullName; }
        }
    }
}

namespace DORREVEX.DF.FoundationService.Localization
{
    /// <summary>
    /// 语言: the captions of the language file shipped in Config/Language.json.
    /// </summary>
    public static class Language
    {
        private static Dictionary<string, string> _Captions;

        /// <summary>
        /// The caption for the key, or the key itself where the file has none.
        /// </summary>
        public static string Get(string key)
        {
            if (_Captions == null)
                _Captions = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Language.json")));
            string caption;
            return _Captions.TryGetValue(key, out caption) ? caption : key;
        }
    }
}
