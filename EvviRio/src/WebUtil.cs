namespace EvviRio {
    public static class WebUtil {
        /// <summary>Text made safe to put inside HTML, in element content and quoted attributes alike.</summary>
        public static string Escape(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");
    }
}
