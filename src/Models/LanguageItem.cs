namespace ZalraTor.Models
{
    /// <summary>
    /// A language of the source and target dropdowns; the dropdowns show its Name.
    /// </summary>
    public class LanguageItem
    {
        public LanguageItem(string name, string code)
        {
            Name = name;
            Code = code;
        }

        public string Name { get; }
        public string Code { get; }

        public override string ToString() => Name;
    }
}
