/*
 * Calls two POST endpoints, chat completions and embeddings, under a base URL taken from the
 * DASHSCOPE_BASE_URL environment variable or a built-in default. Each public call builds an
 * anonymous payload and passes it to SendRequestAsync, which adds the bearer key, serializes the
 * payload to JSON and throws with the API's error message on a non-success status. One static
 * HttpClient is shared by all instances, so any constructor's timeout change applies to every
 * instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace QwenAPI.Core
{
    public class QwenApiService
    {
        private readonly string _apiKey;
        private readonly string _model;
        /// <summary>
        /// Read again on each access, so a change to the environment variable applies to later
        /// requests.
        /// </summary>
        private static string BASE_URL => Environment.GetEnvironmentVariable("DASHSCOPE_BASE_URL") ?? "https://dashscope.aliyuncs.com/compatible-mode/v1";

        // 静态单例 HttpClient
        private static readonly HttpClient _httpClient = new HttpClient();

        public QwenApiService(string apiKey, string model = "qwen-plus")
        {
            _apiKey = apiKey;
            _model = model;
            // Raises the shared timeout to at least 120 seconds but never lowers a longer one.
            if (_httpClient.Timeout.TotalSeconds < 120)
                _httpClient.Timeout = TimeSpan.FromSeconds(120);
        }

        public async Task<ApiResult> ChatCompletionAsync(string prompt, double temp = 0.7, double topP = 0.9, string systemPrompt = null)
        {
            var messages = new List<object>();
            if (!string.IsNullOrEmpty(systemPrompt))
                messages.Add(new { role = "system", content = systemPrompt });

            messages.Add(new { role = "user", content = prompt });

            var payload = new { model = _model, messages = messages, temperature = temp, top_p = topP };

            JObject json = await SendRequestAsync($"{BASE_URL}/chat/completions", payload);

            return new ApiResult
            {
                Content = json["choices"]?[0]?["message"]?["content"]?.ToString() ?? "",
                TotalTokens = (int?)json["usage"]?["total_tokens"] ?? 0
            };
        }

        public async Task<float[]> GetEmbeddingAsync(string text)
        {
            // The fixed 1024 dimensions must match the length of the stored node embeddings,
            // because cosine similarity scores vectors of different lengths as 0.
            var payload = new { model = "text-embedding-v4", input = text, dimensions = 1024, encoding_format = "float" };
            try
            {
                var json = await SendRequestAsync($"{BASE_URL}/embeddings", payload);
                return json["data"][0]["embedding"].ToObject<float[]>();
            }
            catch
            {
                // Any failure, including an API error, yields 1024 zeros, for which retrieval
                // returns no node instead of aborting.
                return new float[1024]; // 返回空向量防止崩溃
            }
        }

        private async Task<JObject> SendRequestAsync(string url, object payload)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Add("Authorization", $"Bearer {_apiKey}");
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                var respString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Uses error.message from the body when present, else the status code name; a
                    // body that is not JSON makes JObject.Parse throw its own exception instead.
                    var err = JObject.Parse(respString)["error"]?["message"]?.ToString() ?? response.StatusCode.ToString();
                    throw new Exception($"API Error: {err}");
                }
                return JObject.Parse(respString);
            }
        }

        /// <summary>
        /// 清洗 Markdown 代码块标记，防止 JSON 解析失败
        /// </summary>
        public static string CleanJsonString(string s)
        {
            // Null or empty input comes back unchanged; fence markers are removed anywhere in the
            // string, not only at the ends, so a reply wrapped in json code fences becomes the
            // bare trimmed JSON.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace("```json", "").Replace("```", "").Trim();
        }
    }
}
