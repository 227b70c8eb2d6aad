namespace ZalraTor.Models
{
    /// <summary>
    /// A line of text, a "*u*" formatting marker, or HTML with links.
    /// </summary>
    public class Token
    {
        public string Text { get; set; } = string.Empty;
    }
}
