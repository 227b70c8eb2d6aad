/*
 * Turns a token's HTML into one wrapped, selectable text block. Anchors matched by the link regex
 * become clickable link controls. The text around them has its tags stripped and its entities
 * decoded, so the result reads in the same order as the source.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace ZalraTor.Services
{
    /// <summary>
    /// Shows a token's HTML as text: tags are removed and each &lt;a href="..."&gt; becomes a link
    /// that opens its address in the browser.
    /// </summary>
    public static class SimpleHtmlRenderer
    {
        /// <summary>
        /// Matches &lt;a followed by whitespace and a double-quoted href, capturing the address and
        /// the inner HTML up to the first &lt;/a&gt;; Singleline lets that inner part span lines.
        /// An anchor with a single-quoted or unquoted href is not matched, and only its text is
        /// kept.
        /// </summary>
        private static readonly Regex _linkRegex = new Regex("<a\\s[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _tagRegex = new Regex("<[^>]*>");

        /// <summary>
        /// Adds one text block to the panel, holding the text and links in reading order.
        /// </summary>
        public static void RenderHtmlIntoPanel(string html, Panel panel)
        {
            var textBlock = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(15, 0, 0, 10),
                Inlines = new InlineCollection()
            };

            int position = 0;
            // Example: 'See <a href="x.html">the <b>page</b></a> now' adds the Run "See ", a link
            // "the page" that opens x.html, and the Run " now".
            foreach (Match link in _linkRegex.Matches(html))
            {
                AddText(textBlock, html.Substring(position, link.Index - position));
                // The link is a TextBlock inside an InlineUIContainer, so it carries its own hand
                // cursor and press handler among the Runs.
                textBlock.Inlines.Add(new InlineUIContainer(CreateLink(WebUtility.HtmlDecode(link.Groups[1].Value), PlainText(link.Groups[2].Value))));
                position = link.Index + link.Length;
            }
            AddText(textBlock, html.Substring(position));

            panel.Children.Add(textBlock);
        }

        /// <summary>
        /// Tags are removed before entities are decoded, so &amp;lt;b&amp;gt; survives as the
        /// literal text &lt;b&gt;.
        /// </summary>
        private static string PlainText(string html) => WebUtility.HtmlDecode(_tagRegex.Replace(html, string.Empty));

        private static void AddText(SelectableTextBlock textBlock, string html)
        {
            var text = PlainText(html);
            // Empty pieces, such as the gap between two adjacent links, add no Run.
            if (text.Length > 0)
            {
                textBlock.Inlines!.Add(new Run(text));
            }
        }

        private static TextBlock CreateLink(string url, string text)
        {
            var link = new TextBlock
            {
                Text = text,
                Foreground = Brushes.Blue,
                TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Any pointer press opens the address. If the handler cannot be started, the error is
            // logged and nothing else happens.
            link.PointerPressed += (s, e) =>
            {
                try
                {
                    // Open URL in default browser (cross-platform)
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Could not open URL: {ex.Message}");
                }
            };
            return link;
        }
    }
}
