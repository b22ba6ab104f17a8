// Stand-in for Alibaba's DashScope service (OpenAI-compatible mode), which can't be reached here.
// It serves chat completions and embeddings on 127.0.0.1 and plays the model: each chat request
// gets the next reply queued from a replies file or by a test.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DashScope
{
    public class DashScopeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _key;
        public ConcurrentQueue<string> Replies { get; } = new ConcurrentQueue<string>();
        /// <summary>The body of each request, in the order they came.</summary>
        public ConcurrentQueue<JObject> Requests { get; } = new ConcurrentQueue<JObject>();
        public string BaseUrl { get; }

        public DashScopeServer(int port, string key, string repliesFile = null)
        {
            _key = key;
            BaseUrl = $"http://127.0.0.1:{port}/v1";
            if (repliesFile != null)
                foreach (var reply in Regex.Split(File.ReadAllText(repliesFile).Replace("\r", ""), @"^---\n", RegexOptions.Multiline))
                    Replies.Enqueue(reply.Trim('\n'));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: DashScope.exe PORT KEY [REPLIES_FILE]"); return 2; }
            new DashScopeServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine($"DashScope stand-in listening on http://127.0.0.1:{args[0]}/v1");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
            string path = context.Request.Url.AbsolutePath;
            Requests.Enqueue(body);
            Log(path, body);

            int status = 200;
            object answer;
            if (context.Request.Headers["Authorization"] != "Bearer " + _key)
                (status, answer) = (401, Error("Invalid API-key provided."));
            else if (path == "/v1/embeddings")
                answer = new { data = new[] { new { embedding = Embed((string)body["input"], (int?)body["dimensions"] ?? 1024) } } };
            else if (path != "/v1/chat/completions")
                (status, answer) = (404, Error("Unknown path " + path));
            else if (!Replies.TryDequeue(out string reply))
                (status, answer) = (500, Error("no reply left"));
            else
            {
                // The real service counts tokens with the model's tokenizer; this stub reports as
                // total_tokens the number of letter-or-digit words in every message plus the
                // reply, so a lone user message "draw a circle" answered with a three-word reply
                // gives 6.
                int words = body["messages"].Sum(m => Words((string)m["content"]).Count) + Words(reply).Count;
                answer = new { choices = new[] { new { message = new { role = "assistant", content = reply } } }, usage = new { total_tokens = words } };
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Error(string message) => new { error = new { message } };

        private static void Log(string path, JObject body)
        {
            var log = new StringBuilder($"[DashScope] POST {path} model={body["model"]}\n");
            if (body["input"] != null) log.AppendLine($"  input: {body["input"]}");
            foreach (var message in body["messages"] ?? new JArray())
                log.AppendLine($"  {message["role"]}: {((string)message["content"]).Replace("\n", "\n    ")}");
            Console.Write(log.ToString());
        }

        private static List<string> Words(string text) =>
            Regex.Matches(text ?? "", @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();

        /// <summary>Each lower-cased word of letters and digits adds 1 at its stable hash modulo the dimensions.</summary>
        public static float[] Embed(string text, int dimensions)
        {
            // Real embeddings come from a trained model; here each text becomes word counts in
            // hashed slots, so two texts look alike only as far as they share words.
            var vector = new float[dimensions];
            foreach (var word in Words(text))
            {
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(word)) hash = (hash ^ b) * 16777619;
                vector[hash % dimensions] += 1;
            }
            return vector;
        }

        public void Dispose() => _listener.Close();
    }
}
