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

    // 仅用系统自带的 winsqlite3.dll。
    internal static class NativeSqlite
    {
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_open_v2", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_open_v2(byte[] filename, out System.IntPtr database, int flags, System.IntPtr vfs);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_close", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_close(System.IntPtr database);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_prepare_v2", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_prepare_v2(System.IntPtr database, byte[] sql, int length, out System.IntPtr statement, System.IntPtr tail);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_step", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_step(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_text", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern System.IntPtr sqlite3_column_text(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_bytes", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_column_bytes(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_finalize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_finalize(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_busy_timeout", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_busy_timeout(System.IntPtr database, int milliseconds);

        /// <summary>
        /// The NUL terminator is appended for native calls that expect C strings.
        /// </summary>
        static byte[] Utf8(string text) { return System.Text.Encoding.UTF8.GetBytes(text + "\0"); }

        // 返回 is_current 项的 id；无行时返回 null，多于一行时抛出。
        internal static string QueryCurrent(string path)
        {
            System.IntPtr database = System.IntPtr.Zero, statement = System.IntPtr.Zero;
            try
            {
                // Flag 1 opens the database read-only, so this path never writes to the tool's
                // database. Flag 0x6 in CreateFixture opens it read-write and creates it if
                // needed.
                if (sqlite3_open_v2(Utf8(path), out database, 1, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                // This waits up to 1.5 s if the tool holds a lock, rather than failing at once.
                sqlite3_busy_timeout(database, 1500);
                var sql = Utf8("SELECT id FROM providers WHERE app_type='codex' AND is_current=1 LIMIT 2");
                // The length passed excludes the trailing NUL that Utf8 appends.
                if (sqlite3_prepare_v2(database, sql, sql.Length - 1, out statement, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                int step = sqlite3_step(statement);
                // In SQLite, 101 means done and 100 means a row is ready. Done on the first step
                // means no current entry, which returns null.
                if (step == 101) return null;
                if (step != 100) throw new System.InvalidOperationException();
                int length = sqlite3_column_bytes(statement, 0);
                // The id is copied as raw UTF-8 bytes, bounded to 1–512. An empty id or an
                // oversized one is treated as a read failure rather than trusted.
                if (length < 1 || length > 512) throw new System.InvalidOperationException();
                var bytes = new byte[length];
                System.Runtime.InteropServices.Marshal.Copy(sqlite3_column_text(statement, 0), bytes, 0, length);
                // A second step must report done (101). A second row means more than one current
                // entry, which counts as unreadable. The query's LIMIT 2 exists so this check can
                // see that row.
                if (sqlite3_step(statement) != 101) throw new System.InvalidOperationException();
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // Finalize comes before close, so close is not left with an unfinalized statement
                // on either the success path or the error path.
                if (statement != System.IntPtr.Zero) sqlite3_finalize(statement);
                if (database != System.IntPtr.Zero) sqlite3_close(database);
            }
        }

        // 测试夹具辅助：按分号拆分并执行静态 SQL。
        internal static void CreateFixture(string path, string sqlText)
        {
            System.IntPtr database = System.IntPtr.Zero;
            try
            {
                if (sqlite3_open_v2(Utf8(path), out database, 0x6, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                foreach (var part in sqlText.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    System.IntPtr statement = System.IntPtr.Zero;
                    try
                    {
                        var bytes = Utf8(part);
                        if (sqlite3_prepare_v2(database, bytes, bytes.Length - 1, out statement, System.IntPtr.Zero) != 0 || sqlite3_step(statement) != 101) throw new System.InvalidOperationException();
                    }
                    finally { if (statement != System.IntPtr.Zero) sqlite3_finalize(statement); }
                }
            }
            finally { if (database != System.IntPtr.Zero) sqlite3_close(database); }
        }
    }

    /// <summary>
    /// Its message is shown to the user as is. Other exceptions are mapped to one of these before
    /// they reach the UI.
    /// </summary>
    public sealed class SafeException : System.Exception
    {
        public SafeException(string message) : base(message) { }
    }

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

    public static class ApiClient
    {
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> FetchModelsAsync(string key)
        {
            key = AppInfo.ValidateKey(key);
            // TLS 1.2 is added to the protocols already enabled, never replacing them. This is
            // needed on .NET 4.5, whose defaults may not include it.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            try
            {
                // Redirects are disabled, so the bearer key is only ever sent to the configured
                // endpoint.
                using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false })
                using (var client = new System.Net.Http.HttpClient(handler))
                using (var cancel = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(25)))
                {
                    client.Timeout = System.TimeSpan.FromSeconds(25);
                    using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, AppInfo.Endpoint + "/models"))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
                        using (var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                        {
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new SafeException("密钥未通过验证。请在青禾控制台创建或重新复制平台密钥，不是上游渠道密钥。");
                            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new SafeException("服务端拒绝访问（403）。请检查青禾账号权限，助手没有修改配置。");
                            if (!response.IsSuccessStatusCode) throw new SafeException("模型列表暂时不可用（HTTP " + (int)response.StatusCode + "），请稍后重试。");
                            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var buffer = new System.IO.MemoryStream())
                            {
                                var chunk = new byte[8192];
                                int read;
                                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token).ConfigureAwait(false)) > 0)
                                {
                                    // The body is capped at 512 KiB as it is read, so an oversized
                                    // response is never fully buffered.
                                    if (buffer.Length + read > 512 * 1024) throw new SafeException("模型列表响应过大，已安全停止。");
                                    buffer.Write(chunk, 0, read);
                                }
                                return ParseModels(AppInfo.Decode(buffer.ToArray()));
                            }
                        }
                    }
                }
            }
            catch (SafeException) { throw; }
            catch (System.Threading.Tasks.TaskCanceledException) { throw new SafeException("连接超时。请检查网络，稍后重新读取模型。"); }
            catch { throw new SafeException("无法安全连接青禾服务。请检查网络和系统时间；未发送任何模型生成请求。"); }
        }

        internal static System.Collections.Generic.List<string> ParseModels(string json)
        {
            try
            {
                var root = AppInfo.Json.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                object data;
                // A non-object root, a missing "data", or a "data" that is not an array all fall
                // into the generic format error.
                if (root == null || !root.TryGetValue("data", out data) || !(data is object[])) throw new System.Exception();
                var ids = new System.Collections.Generic.List<string>();
                foreach (object item in (object[])data)
                {
                    var dict = item as System.Collections.Generic.Dictionary<string, object>;
                    object value;
                    // Items without a string id, or with an id that fails IsTextModel, are skipped
                    // silently.
                    if (dict != null && dict.TryGetValue("id", out value) && value is string && AppInfo.IsTextModel((string)value)) ids.Add((string)value);
                }
                // The list is deduplicated ordinally, "gpt-6-astra" is put first if present, and
                // the rest are sorted ordinally so the order is stable across locales.
                ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(ids, System.StringComparer.Ordinal), x => x == "gpt-6-astra" ? 0 : 1), x => x, System.StringComparer.Ordinal));
                if (ids.Count == 0) throw new SafeException("密钥有效，但没有发现可选的文本模型。请在青禾控制台检查模型权限。");
                return ids;
            }
            catch (SafeException) { throw; }
            catch { throw new SafeException("服务端模型列表格式不符合预期，未修改配置。"); }
        }
    }

    public sealed class SetupResult
    {
        public string BackupDirectory { get; internal set; }
    }
}
