using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Gallato
{
    /// <summary>
    /// The gallatoapi:// link. It may only prefill the key and the model; the endpoint is fixed.
    /// </summary>
    public static class ProtocolIntegration
    {
        public sealed class Prefill
        {
            public string Key { get; internal set; }
            public string Model { get; internal set; }
        }

        public static Prefill Parse(string link)
        {
            const string Start = "gallatoapi://configure?";
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // The prefix check ignores case, while parameter names below must match exactly; any
            // fragment marker rejects the whole link.
            if (link == null || !link.StartsWith(Start, StringComparison.OrdinalIgnoreCase) || link.Contains("#"))
                throw Invalid();
            foreach (string pair in link.Substring(Start.Length).Split('&'))
            {
                int equals = pair.IndexOf('=');
                // A pair without '=' gets an empty name and is rejected, so a bare 'apiKey'
                // throws.
                string name = equals < 0 ? "" : pair.Substring(0, equals);
                // Repeats are refused, so 'model=a&model=b' throws instead of keeping one value.
                if ((name != "apiKey" && name != "model") || values.ContainsKey(name))
                    throw Invalid();
                // Only the value is unescaped, so '%20' becomes a space.
                values[name] = Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            string key, model;
            values.TryGetValue("model", out model);
            // A missing model is null here, and AppInfo.IsTextModel decides whether that passes.
            if (!values.TryGetValue("apiKey", out key) || !AppInfo.IsTextModel(model))
                throw Invalid();
            return new Prefill { Key = AppInfo.ValidateKey(key), Model = model };
        }

        public static void Register(string executablePath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\gallatoapi"))
            {
                key.SetValue("", "URL:gallatoapi");
                key.SetValue("URL Protocol", "");
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    command.SetValue("", "\"" + executablePath + "\" \"%1\"");
            }
        }

        private static SafeException Invalid()
        {
            return new SafeException("链接无效。只接受 gallatoapi://configure?apiKey=…&model=… 形式的青禾配置链接，已忽略。");
        }
    }
}
