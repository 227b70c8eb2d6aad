using System.Collections.Generic;

namespace ZalraTor.Models
{
    /// <summary>
    /// The dictionary server's answer: ErrorCode 0 with the matching entries, or an error.
    /// </summary>
    public class DictionaryResponse
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public List<DictionaryEntry> Data { get; set; } = new List<DictionaryEntry>();
    }
}
