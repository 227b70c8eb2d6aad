using System.Collections.Generic;

namespace ZalraTor.Models
{
    /// <summary>
    /// The text of one part of speech; Pos is the code that MainWindow.GetPartOfSpeech reads.
    /// </summary>
    public class WordType
    {
        public int Pos { get; set; }
        public List<Token> Tokens { get; set; } = new List<Token>();
    }
}
