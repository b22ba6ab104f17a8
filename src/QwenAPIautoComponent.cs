/*
 * Defines a Grasshopper component that generates Python code with a chat model and verifies it by
 * running it in Rhino's Python 3 runtime. On failure it retries with the error fed back, until a
 * run succeeds or the retry budget is spent. On Run, SolveInstance creates the API service,
 * prepares an optional LiteDB-backed RagDataService and starts ExecuteApiRequestWithRetry on a
 * background task. Further solves only republish fields until that task clears _isComputing and
 * expires the solution. Before a retry, a failed attempt may ask the model which RhinoCommon items
 * it needs, look them up through RetrieveDocsAsync and add their signatures and summaries to the
 * fix prompt.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Runtime.Code;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;
using Rhino.Runtime.Code.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;
using QwenAPI.Core;

namespace QwenAPI
{
    public class QwenAPIautoComponent : GH_Component
    {
        /// <summary>
        /// Set when Run starts and cleared in the retry task's finally block; while it is true,
        /// SolveInstance only republishes outputs and the status text.
        /// </summary>
        private bool _isComputing = false;

        // Services
        private QwenApiService _apiService;
        /// <summary>
        /// Both services are rebuilt on every Run. The API service is shared by code generation,
        /// error analysis and the RAG service, which receives it in its constructor; _ragService
        /// stays null when no database file is available.
        /// </summary>
        private RagDataService _ragService;

        private int _currentTurnTokens = 0;
        private int _accumulatedTotalTokens = 0;
        
        /// <summary>
        /// Lines shown on the History output. The background task writes them under a lock, because
        /// SetOutputs reads the list under the same lock.
        /// </summary>
        private List<string> _displayHistoryLog = new List<string>();
        private List<string> _userPromptHistory = new List<string>();
        /// <summary>
        /// Only code that ran without error is pushed, so Undo steps back through verified versions
        /// only.
        /// </summary>
        private List<string> _codeHistory = new List<string>();
        /// <summary>
        /// Updated only when the retry task resets state; a differing Key input then triggers the
        /// reset.
        /// </summary>
        private string _lastApiKey = "";

        /// <summary>
        /// Last verified code; failed attempts never overwrite it, so the Code output keeps the
        /// previous version when all retries fail.
        /// </summary>
        private string _cleanCodeResult = "";
        private string _rawJsonResult = "";
        private string _statusMsg = "Idle";

        public QwenAPIautoComponent()
          : base("Python3 Code Generator (AutoFix+RAG)", "AutoCode+RAG",
              "AI Component that Verify, Retrieve SDK Docs, and Auto-Fix Python Code",
              "AI", "GenPyAgent")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "Prompt", "User prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("ApiKey", "Key", "DashScope API Key", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Connect a Button here to trigger generation", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Undo", "Undo", "Revert to previous code version", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("MultiTurn", "Multi", "Enable multi-turn (context aware)", GH_ParamAccess.item, false);
            pManager.AddTextParameter("Model", "Model", "Model name (e.g. qwen-plus)", GH_ParamAccess.item, "qwen-plus");
            pManager.AddNumberParameter("Temperature", "Temp", "Randomness (0.0 - 2.0).", GH_ParamAccess.item, 0.7);
            pManager.AddNumberParameter("Top_P", "TopP", "Nucleus sampling (0.0 - 1.0).", GH_ParamAccess.item, 0.9);
            pManager.AddIntegerParameter("Retry_Round", "Round", "Auto-fix retry attempts", GH_ParamAccess.item, 3); 
            pManager.AddTextParameter("Database", "Database", "Path to LiteDB (.db). Empty = Use Internal.", GH_ParamAccess.item); 
            
            // The Database input (index 9) is optional, so an unconnected path still lets the
            // component solve; dbPath then stays empty.
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Code", "Code", "Clean Python Code", GH_ParamAccess.item);
            pManager.AddTextParameter("Json", "Json", "Final Raw JSON Response", GH_ParamAccess.item);
            pManager.AddTextParameter("History", "History", "Chat History including Fix attempts", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (_isComputing) {
                SetOutputs(DA);
                this.Message = _statusMsg;
                return;
            }

            string prompt = ""; string apiKey = ""; bool run = false; bool undo = false; bool multiTurn = false;
            string model = "qwen-plus"; double temperature = 0.7; double topP = 0.9;
            // The Round input's own default of 3 normally replaces this value when GetData
            // succeeds.
            int retryRound = 2;

            string dbPath = ""; 

            // Prompt and Key are required; without them the solve stops before any output is set.
            if (!DA.GetData(0, ref prompt)) return; if (!DA.GetData(1, ref apiKey)) return;
            DA.GetData(2, ref run); DA.GetData(3, ref undo); DA.GetData(4, ref multiTurn);
            DA.GetData(5, ref model); DA.GetData(6, ref temperature); DA.GetData(7, ref topP);
            DA.GetData(8, ref retryRound);
            DA.GetData(9, ref dbPath);

            // Undo is handled before Run and returns, so pressing both only undoes. Example:
            // versions [A, B] become [A] and output A; [A] becomes empty, clears the code and
            // resets the accumulated tokens. The display log gains a note rather than losing
            // entries.
            if (undo) {
                if (_codeHistory.Count > 0) {
                    if (_codeHistory.Count > 1) {
                        _codeHistory.RemoveAt(_codeHistory.Count - 1);
                        _cleanCodeResult = _codeHistory.Last();
                        _statusMsg = $"↺ Undid change. Tokens: {_currentTurnTokens}/{_accumulatedTotalTokens}";
                    } else {
                        _codeHistory.Clear();
                        _cleanCodeResult = "";
                        _statusMsg = "↺ Reset to empty.";
                        _accumulatedTotalTokens = 0; 
                    }
                    if (_userPromptHistory.Count > 0) _userPromptHistory.RemoveAt(_userPromptHistory.Count - 1);
                    _displayHistoryLog.Add("[SYSTEM]: User clicked Undo. Reverted to previous version.");
                } else {
                    _statusMsg = "Nothing to undo.";
                }
                SetOutputs(DA); this.Message = _statusMsg; return;
            }

            if (run) {
                _isComputing = true;
                _statusMsg = "⏳ Requesting...";
                this.Message = _statusMsg;

                // A fresh service per Run makes changes to the Key and Model inputs take effect.
                _apiService = new QwenApiService(apiKey, model);

                string finalDbPath = "";
                try {
                    // Passes the Database input and a bundled resource to
                    // DatabaseUtils.EnsureDatabase; any exception is logged and finalDbPath stays
                    // empty.
                    finalDbPath = DatabaseUtils.EnsureDatabase(dbPath, QwenAPI.Properties.Resources.RhinoGeometryOnlyFullname);
                } catch (Exception ex) {
                    _displayHistoryLog.Add($"[SYSTEM WARNING]: DB Init Failed: {ex.Message}");
                }

                // RAG is enabled only when the resolved path exists on disk; otherwise fix prompts
                // are built without SDK documentation.
                if (!string.IsNullOrEmpty(finalDbPath) && File.Exists(finalDbPath)) {
                    _ragService = new RagDataService(finalDbPath, _apiService);
                } else {
                    _ragService = null;
                    // The pure-LLM note is logged only when no path was given.
                    if (string.IsNullOrEmpty(dbPath)) {
                        _displayHistoryLog.Add("[SYSTEM]: No Database found. Running in pure LLM mode.");
                    }
                }

                // Not awaited; results return through the fields and the ExpireSolution call in
                // the task's finally block.
                Task.Run(async () => {
                    await ExecuteApiRequestWithRetry(prompt, apiKey, multiTurn, model, temperature, topP, retryRound);
                });
            }

            SetOutputs(DA);
            this.Message = _statusMsg;
        }

        /// <summary>
        /// Publishes the cached fields; called on every solve, including those made while a request
        /// is running.
        /// </summary>
        private void SetOutputs(IGH_DataAccess DA)
        {
            DA.SetData(0, _cleanCodeResult);
            DA.SetData(1, _rawJsonResult);
            lock (_displayHistoryLog) DA.SetDataList(2, _displayHistoryLog); 
        }

        /// <summary>
        /// Generates, executes and, on failure, regenerates code up to maxRetries + 1 times. It
        /// updates the status, token counters, the history lists and the Code and Json fields as it
        /// goes.
        /// </summary>
        private async Task ExecuteApiRequestWithRetry(string currentRequestPrompt, string apiKey, bool multiTurn, string model, double temp, double topP, int maxRetries)
        {
            try {
                // Single-turn mode, or a changed key, wipes all prior versions, prompts, log lines
                // and the token total before the new request.
                if (!multiTurn || apiKey != _lastApiKey) {
                    _userPromptHistory.Clear();
                    _codeHistory.Clear();
                    lock (_displayHistoryLog) _displayHistoryLog.Clear();
                    _cleanCodeResult = "";
                    _lastApiKey = apiKey;
                    _accumulatedTotalTokens = 0;
                }
                // The current prompt is appended before the prompt is built, which is why the
                // context loop below stops one entry short.
                _userPromptHistory.Add(currentRequestPrompt);
                lock (_displayHistoryLog) _displayHistoryLog.Add($"[USER]: {currentRequestPrompt}");

                // --- Prompt 构建逻辑 ---
                string finalPromptToSend = "";
                // Evolution mode needs a verified previous version. After the reset above
                // _cleanCodeResult is empty, so single-turn runs and first multi-turn runs take
                // the cold-start branch.
                var sb = new StringBuilder();
                // --- 分支 1: 修改模式 (Evolution Mode) ---
                // 条件：非空代码 且 非空历史记录
                if (!string.IsNullOrEmpty(_cleanCodeResult) && _codeHistory.Count > 0) {
                    // ---------------------------------------------------------
                    // 第一部分：需要记录的用户每一轮的指令
                    // ---------------------------------------------------------
                    // 仅拼接历史指令，不放入完整代码，以减少 Token 消耗
                    // 方便大模型把握用户意图的演变轨迹
                    sb.AppendLine("=== Project Context (User Requirements History) ===");
                    // Lists every earlier prompt but not the current one. Example: ["make circle",
                    // "add radius input", "color it"] with "color it" current gives 1. make circle
                    // and 2. add radius input.
                    for (int i = 0; i < _userPromptHistory.Count - 1; i++) {
                        sb.AppendLine($"{i + 1}. {_userPromptHistory[i]}");
                    }
                    
                    // ---------------------------------------------------------
                    // 第二部分：最新的代码
                    // ---------------------------------------------------------
                    // 这里是需要大模型“重写”或“微调”的基础
                    sb.AppendLine("\n=== Current Python Code ===");
                    sb.AppendLine("```python");
                    // Only the latest verified version is sent; older versions are not included.
                    sb.AppendLine(_cleanCodeResult); 
                    sb.AppendLine("```");
                    
                    // ---------------------------------------------------------
                    // 第三部分：最新指令 (Delta)
                    // ---------------------------------------------------------
                    // 这是本次请求的核心目标
                    sb.AppendLine("\n=== New Modification Request ===");
                    sb.AppendLine($"用户的新指令: {currentRequestPrompt}");
                    sb.AppendLine($"请基于上述 [Current Python Code] 进行修改，确保满足 [Project Context] 的累积需求，并实现 [New Modification Request]。");
                    sb.AppendLine($"请直接输出修改后的完整代码。");
                } 
                // --- 分支 2: 冷启动模式 (Cold Start) ---
                // 场景：首次生成 (代码为空) 或 开启了多轮但还没有上一版代码
                else {
                    // In cold start the base instruction goes before the task and is appended
                    // again by the check below, because _cleanCodeResult is empty in that case
                    // too.
                    sb.AppendLine(GlobalConfig.BaseInstruction);
                    sb.AppendLine($"\n用户任务: {currentRequestPrompt}");
                }

                if(string.IsNullOrEmpty(_cleanCodeResult)){
                    sb.AppendLine(GlobalConfig.BaseInstruction);
                }

                finalPromptToSend = sb.ToString();

                int attempt = 0;
                bool isSuccess = false;
                string lastError = "";
                string currentCodeToTest = ""; 

                // attempt runs from 0 to maxRetries, so a Round value of 3 allows up to four
                // generation calls; a negative value skips the loop and leaves the status as set
                // at Run.
                while (attempt <= maxRetries && !isSuccess) 
                {
                    // A null system prompt is passed; all guidance travels in the user prompt.
                    ApiResult result = await _apiService.ChatCompletionAsync(finalPromptToSend, temp, topP, null);

                    // Holds the raw reply text of the latest attempt rather than a metadata
                    // object.
                    _rawJsonResult = result.Content;
                    _currentTurnTokens = result.TotalTokens;
                    // Tokens accumulate across every attempt and every error-analysis call.
                    _accumulatedTotalTokens += result.TotalTokens;

                    currentCodeToTest = ExtractCode(result.Content);
                    // Only the first attempt's reply is logged, and only by its code length.
                    if (attempt == 0) lock (_displayHistoryLog) _displayHistoryLog.Add($"[ASSISTANT]: (Generated Code Length: {currentCodeToTest.Length})");

                    // Success means the script ran without throwing and produced no Error-severity
                    // diagnostic; warnings are ignored.
                    var execResult = RunPythonAndCaptureErrors(currentCodeToTest);

                    if (execResult.IsSuccess) {
                        isSuccess = true;
                        // Only verified code becomes the output and a new undo step.
                        _cleanCodeResult = currentCodeToTest; 
                        _codeHistory.Add(_cleanCodeResult);
                        
                        _statusMsg = $"✅ Success (Att {attempt+1}) | Tokens: {_currentTurnTokens}/{_accumulatedTotalTokens}";
                        
                    } else {
                        lastError = execResult.ErrorMessage;
                        attempt++;
                        // Example: with Round 3, the first failure shows Failed Att 1/4.
                        _statusMsg = $"❌ Failed Att {attempt}/{maxRetries+1} | Tokens: {_currentTurnTokens}/{_accumulatedTotalTokens}"; 
                        // Only the first line of the error is logged; the full text goes into the
                        // fix prompt.
                        lock (_displayHistoryLog) _displayHistoryLog.Add($"[SYSTEM]: Error on attempt {attempt}: {lastError.Split('\n')[0]}...");
                        
                        // Updates the component message mid-loop from the UI thread without
                        // starting a new solve.
                        RhinoApp.InvokeOnUiThread(new Action(() => { this.Message = _statusMsg; })); 

                        // A fix prompt is built only when another attempt remains.
                        if (attempt <= maxRetries) {
                            var fixPrompt = new StringBuilder();
                            
                            string ragContext = ""; 
                            
                            // RAG costs two extra steps per retry: a model call naming the needed
                            // SDK items, then a lookup of each item.
                            if (_ragService != null) {
                                _statusMsg = $"🔍 Retrieving SDK Docs... | T: {_accumulatedTotalTokens}";
                                RhinoApp.InvokeOnUiThread(new Action(() => { this.Message = _statusMsg; }));
                                
                                var intents = await AnalyzeErrorForKeywords(currentRequestPrompt, currentCodeToTest, lastError);
                                ragContext = await RetrieveDocsAsync(intents);
                            }

                            // The fix prompt fully replaces the previous one: original task,
                            // failing code, error text, optional docs and base instruction. The
                            // requirement history from evolution mode is not carried forward.
                            fixPrompt.AppendLine("你生成的代码运行时发生了错误。");
                            fixPrompt.AppendLine("=== 原始任务 ==="); fixPrompt.AppendLine(currentRequestPrompt);
                            fixPrompt.AppendLine("\n=== 错误代码 ==="); fixPrompt.AppendLine(currentCodeToTest);
                            fixPrompt.AppendLine("\n=== 报错信息 (Traceback) ==="); fixPrompt.AppendLine(lastError);
                            
                            if (!string.IsNullOrEmpty(ragContext)) {
                                fixPrompt.AppendLine("\n=== 参考 SDK 文档 (RAG Context) ===");
                                fixPrompt.AppendLine("请严格参考以下 API 定义来修复代码：");
                                fixPrompt.AppendLine(ragContext);
                                fixPrompt.AppendLine("=========================================\n");
                            }

                            fixPrompt.AppendLine("请分析错误原因并输出修复后的完整 Python 代码。");
                            fixPrompt.AppendLine(GlobalConfig.BaseInstruction);
                            
                            finalPromptToSend = fixPrompt.ToString();
                        } else {
                            // Set once attempt exceeds maxRetries, which also ends the loop.
                            _statusMsg = $"❌ Failed after {maxRetries} retries | T: {_accumulatedTotalTokens}";   
                        }
                    }
                }
            } catch (Exception ex) {
                // Any exception, including one from the API call, ends the loop and leaves the
                // Code output at its last verified value.
                _statusMsg = "❌ System Error: " + ex.Message;
                lock (_displayHistoryLog) _displayHistoryLog.Add("[ERROR]: " + ex.Message);
            } finally {
                // Cleared here so that the solve triggered below publishes results instead of
                // republishing the running state.
                _isComputing = false;
                RhinoApp.InvokeOnUiThread(new Action(() => { this.Message = _statusMsg; ExpireSolution(true); }));
            }
        }

        /// <summary>
        /// Asks the model, at low temperature 0.1 and top_p 0.5, for at most three SDK items as
        /// JSON and deserializes them into RagIntent objects. The reply is passed through
        /// CleanJsonString first. Any failure is logged and yields an empty list, so the retry
        /// proceeds without documentation.
        /// </summary>
        private async Task<List<RagIntent>> AnalyzeErrorForKeywords(string userTask, string wrongCode, string errorMsg)
        {
            // Doubled braces in this interpolated verbatim string produce literal braces in the
            // JSON example sent to the model.
            string refineQueryPrompt = $@"
                    用户任务: {userTask}
                    
                    用户代码: 
                    {wrongCode}...
                    
                    报错信息: 
                    {errorMsg}

                    请分析报错原因。为了修复这个错误，我们需要查询哪些 RhinoCommon SDK 的类或方法？
                    请直接输出一个 JSON 对象数组，格式如下：
                    [
                        {{ ""Name"": ""Rhino.Geometry.Circle"", ""Type"": ""Struct"", ""Usage"": ""create a circle"" }},
                        {{ ""Name"": ""Rhino.Geometry.Curve.Split"", ""Type"": ""Method"", ""Usage"": ""split curve"" }}
                    ]
                    
                    要求：
                    1. Name 必须是准确的 SDK 类名或方法名。
                    2. Type 可以是 'Class', 'Method', 'Property', 'Struct' 等。
                    3. 包含不超过 3 个最相关的项。
                    4. 只输出 JSON，不要 Markdown 标记，不要其他解释。";

            try {
                var reply = await _apiService.ChatCompletionAsync(refineQueryPrompt, 0.1, 0.5, null);
                // Analysis calls count toward the session total but not toward the current-turn
                // figure.
                _accumulatedTotalTokens += reply.TotalTokens; 
                string cleanJson = QwenApiService.CleanJsonString(reply.Content);
                return JsonConvert.DeserializeObject<List<RagIntent>>(cleanJson);
            } catch (Exception ex) {
                lock (_displayHistoryLog) _displayHistoryLog.Add($"[RAG Analysis Error]: {ex.Message}");
                return new List<RagIntent>();
            }
        }

        /// <summary>
        /// Returns empty text when there are no intents or no RAG service. For each intent it tries
        /// an exact lookup by name and type, then falls back to a best-match search on the name
        /// plus usage, taking the top result. Intents matched by neither add nothing.
        /// </summary>
        private async Task<string> RetrieveDocsAsync(List<RagIntent> intents)
        {
            if (intents == null || intents.Count == 0) return "";
            if (_ragService == null) return ""; // 安全检查

            var sb = new StringBuilder();
            foreach (var intent in intents)
            {
                var node = _ragService.FindExactMatch(intent.Name, intent.Type);
                if (node == null) {
                    string searchQuery = $"{intent.Name} {intent.Usage}";
                    var candidates = await _ragService.RetrieveBestMatchAsync(searchQuery, null, 1);
                    node = candidates.FirstOrDefault();
                }

                if (node != null) {
                    // Each found item contributes its signature, type and summary, plus up to two
                    // related signatures.
                    sb.AppendLine($"--- SDK Item: {node.Signature} ---");
                    sb.AppendLine($"Type: {node.Type}");
                    sb.AppendLine($"Summary: {node.Summary}");
                    var related = _ragService.GetExtendedDetails(node);
                    if (related.Count > 0) {
                        sb.AppendLine("Details/Overloads:");
                        // At most two related signatures are listed per item.
                        foreach(var item in related.Take(2)) 
                            sb.AppendLine($"  - {item.Signature}");
                    }
                    sb.AppendLine(); 
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Carries a run outcome; ErrorMessage is set only on failure.
        /// </summary>
        private class ExecutionResult { public bool IsSuccess { get; set; } public string ErrorMessage { get; set; } }
        /// <summary>
        /// Executes the script in the latest Python 3 runtime Rhino reports. A missing runtime or a
        /// thrown exception becomes a failure whose message is fed to the model as the error.
        /// Otherwise all Error-severity diagnostics are joined one per line.
        /// </summary>
        private ExecutionResult RunPythonAndCaptureErrors(string script)
        {
            var lang = Rhino.Runtime.Code.RhinoCode.Languages.QueryLatest(LanguageSpec.Python);
            if (lang == null) return new ExecutionResult { IsSuccess = false, ErrorMessage = "No Python 3 Runtime" };
            var code = lang.CreateCode(script);
            var context = new Rhino.Runtime.Code.Execution.RunContext(false, false);
            try { code.Run(context); } catch (Exception ex) { return new ExecutionResult { IsSuccess = false, ErrorMessage = ex.Message }; }
            var errorDiagnostics = code.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            if (errorDiagnostics.Count > 0) {
                var sb = new StringBuilder();
                foreach (var d in errorDiagnostics) sb.AppendLine(d.ToString());
                return new ExecutionResult { IsSuccess = false, ErrorMessage = sb.ToString() };
            }
            return new ExecutionResult { IsSuccess = true };
        }

        /// <summary>
        /// Same extraction as the other component: the body of the first fenced block with an
        /// optional python or py tag, or the whole trimmed reply when there is no fence.
        /// </summary>
        private string ExtractCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var match = Regex.Match(text, @"```(?:python|py)?\s*(.*?)\s*```", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : text.Trim();
        }
        protected override System.Drawing.Bitmap Icon { get { return QwenAPI.Properties.Resources.autologo; } }
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("BF85CFF6-042D-4A01-865D-80769168939E"); } }
    }
}
