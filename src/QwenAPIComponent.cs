/*
 * Defines a Grasshopper component that sends a prompt to a chat model through QwenApiService on a
 * background task and outputs the extracted Python code, a small JSON status and a chat log. On
 * Run, SolveInstance sets _isComputing and starts ExecuteApiRequest; while that flag is set, each
 * solve only republishes the cached result fields. ExecuteApiRequest builds the prompt, embedding
 * earlier prompts and the latest code in multi-turn mode, and stores the reply in the shared
 * fields and history lists. It then clears the flag and expires the solution on the UI thread, so
 * the next solve publishes the new values. Undo pops the latest code version together with its
 * chat pair.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace QwenAPI
{
    public class QwenAPIComponent : GH_Component
    {
        /// <summary>
        /// Sums TotalTokens over every request since the last ClearHistory; undo does not subtract
        /// from it.
        /// </summary>
        private int _accumulatedTotalTokens = 0;
        private int _currentTurnTokens = 0;
        /// <summary>
        /// Set on the UI thread when Run starts and cleared in ExecuteApiRequest's finally block;
        /// while it is true, SolveInstance only republishes the cached outputs.
        /// </summary>
        private bool _isComputing = false;
        /// <summary>
        /// Holds user/assistant JObject pairs, two entries per successful request, which
        /// PerformUndo removes together and RebuildHistoryOutput turns into the History output.
        /// </summary>
        private List<JObject> _conversationHistory = new List<JObject>();
        /// <summary>
        /// Filled only by multi-turn requests, so it can hold fewer entries than _codeHistory; it
        /// feeds the numbered prompt list of the next multi-turn request.
        /// </summary>
        private List<string> _userPromptHistory = new List<string>();
        private List<string> _codeHistory = new List<string>();
        /// <summary>
        /// The code the next multi-turn request asks the model to modify; when empty, the next
        /// request is sent as a fresh prompt.
        /// </summary>
        private string _latestCode = "";
        /// <summary>
        /// Compared with the Key input so that a changed key clears all history.
        /// </summary>
        private string _lastApiKey = "";

        /// <summary>
        /// These fields are what SetOutputs publishes: the background task writes them and a later
        /// solve reads them.
        /// </summary>
        private string _cleanCodeResult = "";
        private string _rawJsonResult = "";
        private List<GH_String> _historyResult = new List<GH_String>(); 
        private string _statusMsg = "Idle";

        public QwenAPIComponent()
          : base("Python3 Code Generator", "CodeGen",
              "Non-blocking AI Component with Temperature/Top_P controls ",
              "AI", "GenPyAgent")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "Prompt", "User prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("ApiKey", "Key", "DashScope API Key", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Connect a Button to trigger generation", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Undo", "Undo", "Connect a Button to undo last step", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("MultiTurn", "Multi", "Enable multi-turn conversation (Memory)", GH_ParamAccess.item, false);
            pManager.AddTextParameter("Model", "Model", "Model name (e.g. qwen-plus)", GH_ParamAccess.item, "qwen-plus");
            
            pManager.AddNumberParameter("Temperature", "Temp", "Randomness (0.0 - 2.0).", GH_ParamAccess.item, 0.7);
            pManager.AddNumberParameter("Top_P", "TopP", "Nucleus sampling (0.0 - 1.0).", GH_ParamAccess.item, 0.9);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Code", "Code", "Clean Python Code", GH_ParamAccess.item);
            pManager.AddTextParameter("Json", "Json", "Response Meta Data", GH_ParamAccess.item);
            pManager.AddTextParameter("History", "History", "Full Chat History", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // While a request is in flight, inputs are not read and a Run press is ignored.
            if (_isComputing) { SetOutputs(DA); this.Message = "⏳ Requesting..."; return; }

            string prompt = ""; 
            string apiKey = ""; 
            bool run = false; 
            bool undo = false; 
            bool multiTurn = false;
            string model = "qwen-plus";
            
            // 默认值
            double temperature = 0.7;
            double topP = 0.9;

            // Without a prompt or key the solve stops before SetOutputs, so no outputs are set for
            // this solve.
            if (!DA.GetData(0, ref prompt)) return; 
            if (!DA.GetData(1, ref apiKey)) return;
            DA.GetData(2, ref run); 
            DA.GetData(3, ref undo); 
            DA.GetData(4, ref multiTurn);
            DA.GetData(5, ref model);
            DA.GetData(6, ref temperature);
            DA.GetData(7, ref topP);

            // On an idle solve, with neither Run nor Undo pressed, a changed key clears all
            // history and is remembered; with an unchanged key only _lastApiKey is reassigned.
            // Example: stored key A, input B, no buttons pressed: history is cleared and
            // _lastApiKey becomes B, so the next Run clears again only if multi-turn is off.
            if (apiKey != _lastApiKey || (!multiTurn && _conversationHistory.Count > 0 && !run)) {
                if (!run && !undo) { if (apiKey != _lastApiKey) ClearHistory(); _lastApiKey = apiKey; }
            }

            // Run takes precedence over Undo when both are true.
            if (run) {
                _isComputing = true;
                _statusMsg = "⏳ Requesting...";
                // The task is not awaited; its results arrive through the fields and the
                // ExpireSolution call in ExecuteApiRequest's finally block.
                Task.Run(async () => {
                    await ExecuteApiRequest(prompt, apiKey, multiTurn, model, temperature, topP);
                });
            } else if (undo) {
                PerformUndo();
                _statusMsg = "↺ Undone";
            }

            SetOutputs(DA);
            this.Message = _statusMsg;
        }

        /// <summary>
        /// Reverts one step: drops the newest code and shows the previous version, or empty. It
        /// also removes the newest prompt and the last user/assistant pair. With no code history it
        /// does nothing, and token totals are never reverted.
        /// </summary>
        private void PerformUndo()
        {
            if (_codeHistory.Count > 0)
            {
                _codeHistory.RemoveAt(_codeHistory.Count - 1);
                _latestCode = _codeHistory.Count > 0 ? _codeHistory[_codeHistory.Count - 1] : "";
                _cleanCodeResult = _latestCode; 

                if (_userPromptHistory.Count > 0) _userPromptHistory.RemoveAt(_userPromptHistory.Count - 1);

                // Each successful request appended exactly two messages, so two are removed to
                // keep the pairs aligned.
                if (_conversationHistory.Count >= 2) {
                    _conversationHistory.RemoveAt(_conversationHistory.Count - 1); 
                    _conversationHistory.RemoveAt(_conversationHistory.Count - 1);
                }
                RebuildHistoryOutput();
                _rawJsonResult = "{\"info\": \"Last request undone.\"}";
            }
        }

        private void ClearHistory() {
            _conversationHistory.Clear();
            _userPromptHistory.Clear();
            _codeHistory.Clear();
            _latestCode = "";
            _accumulatedTotalTokens = 0;
            // Locked because SetOutputs reads this list under the same lock.
            lock (_historyResult) _historyResult.Clear();
            _cleanCodeResult = "";
        }

        private void RebuildHistoryOutput() {
            lock (_historyResult) {
                _historyResult.Clear();
                foreach(var msg in _conversationHistory) {
                    // Roles print in upper case, as in [USER]: text; a message without a role
                    // shows as UNKNOWN.
                    string role = msg["role"]?.ToString().ToUpper() ?? "UNKNOWN";
                    string content = msg["content"]?.ToString() ?? "";
                    _historyResult.Add(new GH_String($"[{role}]: {content}"));
                }
            }
        }

        private void SetOutputs(IGH_DataAccess DA)
        {
            DA.SetData(0, _cleanCodeResult);
            DA.SetData(1, _rawJsonResult);
            lock (_historyResult) DA.SetDataList(2, _historyResult); 
        }

        /// <summary>
        /// Runs on a thread-pool thread; every outcome is reported through the shared fields, and
        /// the finally block triggers the solve that publishes them.
        /// </summary>
        private async Task ExecuteApiRequest(string currentPrompt, string apiKey, bool multiTurn, string model, double temp, double topP)
        {
            try {
                // In single-turn mode every request starts from empty history, so Undo can only
                // revert the latest result.
                if (!multiTurn || apiKey != _lastApiKey) { ClearHistory(); _lastApiKey = apiKey; }

                string instruction = GlobalConfig.BaseInstruction;

                string commonSystemPrompt = "You are a helpful assistant for Rhino Grasshopper Python scripting.";
                
                string finalPromptToSend = "";
                
                // The rich prompt needs multi-turn mode and a previous code version.
                // _userPromptHistory does not yet contain currentPrompt here, because it is
                // appended after the reply. Example: the prior prompts "draw a circle" and "add a
                // radius slider" are listed as 1. and 2. above the current code block.
                if (multiTurn && !string.IsNullOrEmpty(_latestCode)) {
                    var sb = new StringBuilder();
                    sb.AppendLine($"【当前任务】: {currentPrompt}");
                    sb.AppendLine();
                    
                    if (_userPromptHistory.Count > 0) {
                        sb.AppendLine("【历史需求记录 (供参考)】:");
                        for (int i = 0; i < _userPromptHistory.Count; i++) { 
                            sb.AppendLine($"{i + 1}. {_userPromptHistory[i]}");
                        }
                        sb.AppendLine();
                    }
                    
                    sb.AppendLine("【当前代码版本】:");
                    sb.AppendLine("```python");
                    sb.AppendLine(_latestCode);
                    sb.AppendLine("```");
                    sb.AppendLine();
                    sb.AppendLine(instruction);
                    sb.AppendLine("请根据【当前任务】，修改上述【当前代码版本】。确保代码完整且可运行。");
                    
                    finalPromptToSend = sb.ToString();
                } else {
                    // Cold start: the prompt, a blank line, then the shared base instruction.
                    finalPromptToSend = currentPrompt + "\n\n" + instruction;
                }
                // A new service is created per request, so the current Key and Model inputs take
                // effect.
                QwenAPI.Core.QwenApiService apiService = new QwenAPI.Core.QwenApiService(apiKey, model);
                QwenAPI.Core.ApiResult result = await apiService.ChatCompletionAsync(finalPromptToSend, temp, topP, commonSystemPrompt);

                _currentTurnTokens = result.TotalTokens;
                _accumulatedTotalTokens += result.TotalTokens;
                string textContent = result.Content;
                // Only the code extracted from the reply is output; the full reply text goes into
                // the conversation history.
                _cleanCodeResult = ExtractCode(textContent);

                _rawJsonResult = JsonConvert.SerializeObject(new
                {
                    status = "Success",
                    turn_tokens = result.TotalTokens,
                    accumulated_session_tokens = _accumulatedTotalTokens
                });

                _latestCode = _cleanCodeResult;

                // Pushed for every successful request in both modes; this is the list PerformUndo
                // pops.
                _codeHistory.Add(_cleanCodeResult);

                if(multiTurn)
                    _userPromptHistory.Add(currentPrompt);

                _conversationHistory.Add(new JObject { ["role"] = "user", ["content"] = currentPrompt });
                _conversationHistory.Add(new JObject { ["role"] = "assistant", ["content"] = textContent });

                RebuildHistoryOutput();
                _statusMsg = $"✅ Tokens: Cur={_currentTurnTokens} | Acc={_accumulatedTotalTokens}";
            }
            catch (Exception ex) { 
                // A failure before the history appends, including one from the API call, leaves
                // code and history unchanged and reports the message in both the status and the
                // Json output.
                _statusMsg = "❌ Error: " + ex.Message; 
                _rawJsonResult = JsonConvert.SerializeObject(new { error = ex.Message });
            }
            finally { 
                _isComputing = false; 
                // Expiring from the UI thread starts a new solve, which sees _isComputing false
                // and publishes the updated fields.
                Rhino.RhinoApp.InvokeOnUiThread((Action)(() => { ExpireSolution(true); })); 
            }
        }

        /// <summary>
        /// Returns the body of the first fenced block, skipping an optional python or py tag in any
        /// case; without a fence it returns the whole trimmed text. Example: a reply wrapping
        /// print(1) in a python-tagged fence yields print(1), while a block tagged js keeps js as
        /// its first word.
        /// </summary>
        private string ExtractCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var match = Regex.Match(text, @"```(?:python|py)?\s*(.*?)\s*```", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : text.Trim();
        }
        protected override System.Drawing.Bitmap Icon { get { return QwenAPI.Properties.Resources.qwenlogo; } }
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("f0f0c6ac-725c-45a7-876a-33fcdd077483"); } }
    }
}
