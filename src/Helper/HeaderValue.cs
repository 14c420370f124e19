using System.Text;

namespace NotesOnline.Client.Helper
{
	/// <summary>
	/// The browser sends a header value byte by byte and refuses any character above U+00FF, while the
	/// server reads header bytes as UTF-8. So text such as a Czech password goes out as its UTF-8 bytes.
	/// </summary>
	public static class HeaderValue
	{
		public static string FromText(string text) => Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(text ?? string.Empty));
	}
}
