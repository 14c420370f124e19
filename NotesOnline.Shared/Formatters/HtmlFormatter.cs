using System.Net;
using System.Text.RegularExpressions;

namespace NotesOnline.Shared.Formatters
{
    public static class HtmlFormatter
    {
        public static string RemoveHtmlTags(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
        }
    }
}
