/*
 * One meaning of a word, split by part of speech into WordTypes.
 */
using System.Collections.Generic;

namespace ZalraTor.Models
{
    public class Meaning
    {
        public List<WordType> WordTypes { get; set; } = new List<WordType>();
    }
}
