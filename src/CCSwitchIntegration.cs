namespace Gallato
{
    public static class CCSwitchIntegration
    {
        internal const string PendingTitle = "已请求打开导入预览";

        internal const string PendingMessage = "请在 CC Switch 确认新增；取消则不会导入。需要使用时，再在 CC Switch 手动启用。";

        internal const string EmptyCurrentMessage = "先保留原配置：打开 CC Switch → 选择 Codex → 供应商页。空列表中点击「导入当前配置」，把现有设置保存为 default，然后回到助手重试。若已有条目却没有当前项，请先在 CC Switch 检查当前配置；助手不会替你启用或覆盖。";

        public static void OpenInstallGuide()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://github.com/farion1231/cc-switch/releases/latest")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                throw new SafeException("请在浏览器打开 CC Switch 官方发布页安装，并至少启动一次应用。");
            }
        }

        public static string AddProvider(string key, string model)
        {
            string db = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".cc-switch", "cc-switch.db");
            return AddProviderThroughNative(key, model, delegate
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"ccswitch\shell\open\command"))
                {
                    // The handler counts as installed only when the URL protocol's open command
                    // has a string default value.
                    return k != null && k.GetValue("") is string;
                }
            }, delegate { return ReadCurrentProvider(db); }, delegate(string uri)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// The checks, the provider read and the launch are passed in as delegates so they can be
        /// replaced in tests. AddProvider wires them to the registry, the database and the shell.
        /// </summary>
        internal static string AddProviderThroughNative(string key, string model, System.Func<bool> installed, System.Func<string> currentProvider, System.Action<string> launch)
        {
            // The key and model are checked again here, so callers that skip the UI still can't
            // pass bad values.
            key = AppInfo.ValidateKey(key);
            if (!AppInfo.IsTextModel(model))
                throw new SafeException("请从刚刚验证的列表选择文本模型。");
            if (!installed())
                throw new SafeException("还没有发现 CC Switch。请先点击「安装 CC Switch」，安装并打开一次，然后回来添加。");
            string before;
            try { before = currentProvider(); }
            catch { throw new SafeException("无法确认 CC Switch 当前配置，已停止新增。请先打开 CC Switch 的 Codex 页面，保留或导入你原来的配置后再试。"); }
            // A null result (no current row) and a blank id both end here. The import is refused
            // until the user has saved their existing setup as an entry in the tool.
            if (string.IsNullOrWhiteSpace(before))
                throw new SafeException(EmptyCurrentMessage);
            // The name gets a random 12-hex-digit suffix, e.g. "…· 3f9a0c1b2d4e", so repeated adds
            // don't collide. The name is returned so the caller can show it.
            string name = "青禾 API · " + System.Guid.NewGuid().ToString("N").Substring(0, 12);
            string uri = BuildImportUri(key, model, name);
            // Reading the current entry a second time, right before launching, stops the import if
            // the tool switched providers while the URI was being built. The comparison is
            // ordinal, so a change of case alone also aborts.
            try { if (!string.Equals(before, currentProvider(), System.StringComparison.Ordinal)) throw new SafeException("CC Switch 当前配置刚发生变化，已停止，请重新点击添加。"); }
            catch (SafeException) { throw; } catch { throw new SafeException("CC Switch 状态暂不可读，已停止新增，请稍后重试。"); }
            try { launch(uri); }
            catch { throw new SafeException("无法打开 CC Switch 导入预览。请确认应用已正常安装；助手未写入任何 Codex 配置。"); }
            return name;
        }
        internal static string BuildImportUri(string key, string model, string name)
        {
            key = AppInfo.ValidateKey(key);
            if (!AppInfo.IsTextModel(model)) throw new SafeException("模型名称不合法。");
            var pairs = new System.Collections.Generic.KeyValuePair<string, string>[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("resource", "provider"),
                new System.Collections.Generic.KeyValuePair<string, string>("app", "codex"),
                new System.Collections.Generic.KeyValuePair<string, string>("name", name),
                new System.Collections.Generic.KeyValuePair<string, string>("homepage", AppInfo.Origin),
                new System.Collections.Generic.KeyValuePair<string, string>("endpoint", AppInfo.Endpoint),
                new System.Collections.Generic.KeyValuePair<string, string>("apiKey", key),
                new System.Collections.Generic.KeyValuePair<string, string>("model", model),
                new System.Collections.Generic.KeyValuePair<string, string>("enabled", "false")
            };
            var text = new System.Text.StringBuilder("ccswitch://v1/import?");
            foreach (var pair in pairs)
            {
                // A separator is added before every pair except the first, which follows the '?'.
                if (text[text.Length - 1] != '?') text.Append('&');
                // Only values are escaped. Keys are fixed ASCII literals.
                text.Append(pair.Key).Append('=').Append(System.Uri.EscapeDataString(pair.Value));
            }
            return text.ToString();
        }
        internal static string ReadCurrentProvider(string path)
        {
            // 只读原生 SELECT；库缺失或为链接时抛出，由上层拒绝新增。
            if (!System.IO.File.Exists(path) || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.InvalidOperationException();
            return NativeSqlite.QueryCurrent(path);
        }

    }
}
