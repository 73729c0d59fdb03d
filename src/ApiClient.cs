using System.Linq;

namespace Gallato
{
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
                ids = ids.Distinct(System.StringComparer.Ordinal).OrderBy(x => x == "gpt-6-astra" ? 0 : 1).ThenBy(x => x, System.StringComparer.Ordinal).ToList();
                if (ids.Count == 0) throw new SafeException("密钥有效，但没有发现可选的文本模型。请在青禾控制台检查模型权限。");
                return ids;
            }
            catch (SafeException) { throw; }
            catch { throw new SafeException("服务端模型列表格式不符合预期，未修改配置。"); }
        }
    }
}
