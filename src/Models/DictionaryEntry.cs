using System.Collections.Generic;

namespace ZalraTor.Models
{
    /// <summary>
    /// The meanings that one dictionary gives for the word.
    /// </summary>
    public class DictionaryEntry
    {
        public string Name { get; set; } = string.Empty;
        public List<Meaning> Meanings { get; set; } = new List<Meaning>();
    }
}
