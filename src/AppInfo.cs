namespace Gallato
{
    public static class AppInfo
    {
        public static readonly string Origin = string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("GALLATO_ORIGIN")) ? "https://www.model-hub.example" : System.Environment.GetEnvironmentVariable("GALLATO_ORIGIN");
        public static readonly string Endpoint = Origin + "/v1";

        public static string ValidateKey(string key)
        {
            key = (key ?? "").Trim();
            // The key must start with "sk-" followed by 16–1000 allowed characters. Whitespace
            // inside the key, a "Bearer " prefix, and "..." (a masked key) are rejected. \z
            // forbids a trailing newline.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, @"\Ask-[A-Za-z0-9_.:+/=-]{16,1000}\z") || key.Contains("..."))
                throw new SafeException("请复制完整的青禾平台密钥（sk- 开头），不要包含星号、空白或 Bearer 前缀。");
            return key;
        }

        public static bool IsTextModel(string id)
        {
            return id != null
                && System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[A-Za-z0-9][A-Za-z0-9._:/-]{0,199}\z")
                && !System.Text.RegularExpressions.Regex.IsMatch(id, "embedding|whisper|tts|transcri|realtime|audio|moderation|dall-e|image|sora|video", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static string Hash(byte[] data)
        {
            if (data == null) return null;
            // The hash is uppercase hex with no dashes, 64 characters. Null input gives null.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        public static string Decode(byte[] data)
        {
            if (data == null) return "";
            // Decoding is strict: invalid bytes throw instead of being replaced, and a leading BOM
            // is removed.
            try { return new System.Text.UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
            catch { throw new SafeException("原配置不是有效 UTF-8 文件。为保护内容，本次没有修改。"); }
        }

        /// <summary>
        /// These limits bound the JSON at 1 M characters and 64 levels of nesting.
        /// </summary>
        public static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 64 };
    }
}
