/*
 * Grasshopper component that turns a modelling prompt into a text report of RhinoCommon reference
 * entries. Pressing Run starts one background task. The model plans steps and a JSON list of
 * classes or methods. Each item is looked up in a local graph database, first by exact match and
 * then by retrieval. Matching definitions and their overloads or members are appended, optionally
 * trimmed by a second model call. The task and the solver share _isProcessing, _statusMessage and
 * _cachedReport. The task only publishes through those fields and a UI-thread re-solve, which then
 * outputs the cached report.
 */
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QwenAPI.Core;
using Newtonsoft.Json;
using System.IO;
using System.Text.RegularExpressions;

namespace QwenAPI
{
    public class GraphRAGComponent : GH_Component
    {
        /// <summary>
        /// Set under _taskLock when a run starts and cleared in the task's finally block; while
        /// true, solves output "Processing..." and start nothing.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Last finished report or error text. It is cleared at run start and output whenever no
        /// run is active; it stays empty before the first run.
        /// </summary>
        private string _cachedReport = "";

        /// <summary>
        /// Latest status, kept so a solve during processing can restore it as the component
        /// Message.
        /// </summary>
        private string _statusMessage = "Idle";
        private readonly object _taskLock = new object();

        public GraphRAGComponent()
          : base("RhinoCommonsRAG", "RhinoComRAG",
                "Retrieve Rhino docs (Auto-loads internal DB if path empty)",
                "AI", "GenPyAgent")
        { }

        /// <summary>
        /// SolveInstance reads these by index: 0 Prompt, 1 Key, 2 Run, 3 Database, 4 Model, 5
        /// Simplify; keep the order in sync.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "Prompt", "User prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("ApiKey", "Key", "DashScope API Key", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Connect a Button", GH_ParamAccess.item, false);

            int dbIdx = pManager.AddTextParameter("Database", "Database", "Path to (.db). Empty = Use Internal.",
                GH_ParamAccess.item);
            pManager[dbIdx].Optional = true;
            pManager.AddTextParameter("Model", "Model", "Model name", GH_ParamAccess.item, "qwen-plus");
            pManager.AddBooleanParameter("Simplify", "Simplify", "If true, AI filters the docs to show only relevant overloads.", GH_ParamAccess.item, false);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Report", "Report", "Retrieved Report", GH_ParamAccess.item);
        }

        /// <summary>
        /// Called from the background task, so the Message change is marshalled to the UI thread;
        /// ExpireSolution(false) expires without requesting a new solution.
        /// </summary>
        private void UpdateStatus(string msg)
        {
            _statusMessage = msg;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Message = msg;
                ExpireSolution(false);
            }));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string question = "";
            bool run = false, simplify = false;
            string apiKey = "", dbPathInput = "", modelName = "qwen-plus";

            // A missing Prompt, Key, Run or Model ends the solve with no output; Database and
            // Simplify keep "" and false when absent.
            if (!DA.GetData(0, ref question)) return;
            if (!DA.GetData(1, ref apiKey)) return;
            if (!DA.GetData(2, ref run)) return;
            DA.GetData(3, ref dbPathInput);
            if (!DA.GetData(4, ref modelName)) return;
            DA.GetData(5, ref simplify);

            // Run is ignored while a task is active, so repeated presses cannot queue extra runs.
            if (_isProcessing)
            {
                Message = _statusMessage;
                DA.SetData(0, "Processing...");
                return;
            }

            if (run)
            {
                lock (_taskLock)
                {
                    // Rechecked inside the lock so two solves cannot both start a task; the task
                    // body itself runs outside the lock.
                    if (!_isProcessing)
                    {
                        _isProcessing = true;
                        _statusMessage = "Starting...";
                        Message = _statusMessage;
                        _cachedReport = "";

                        // The returned Task is discarded; results come back only through
                        // _cachedReport and the finally block's re-solve.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var api = new QwenApiService(apiKey, modelName);
                                string dbPath = "";

                                try
                                {
                                    // Receives the user path and the embedded database resource; a
                                    // failure becomes the report, and the finally block still
                                    // resets state.
                                    dbPath = DatabaseUtils.EnsureDatabase(dbPathInput, Properties.Resources.RhinoGeometryOnlyFullname);
                                }
                                catch (Exception ex)
                                {
                                    _cachedReport = $"Database Error: {ex.Message}";
                                    return;
                                }

                                var rag = new RagDataService(dbPath, api);
                                UpdateStatus("AI Planning...");
                                // Errors other than bad JSON propagate to the outer catch, giving
                                // an "Error:" report with stack trace.
                                var planResult = await PlanRequirementsAsync(api, question);

                                // An empty plan, from invalid JSON or an empty array, yields a
                                // short report naming only the task.
                                if (planResult.Items.Count == 0)
                                {
                                    _cachedReport = $"【任务】:{question}\n\nPlanning Failed or Returned Empty.";
                                    return;
                                }

                                var sb = new StringBuilder();
                                sb.AppendLine($"【任务】:{question}");
                                sb.AppendLine("");
                                if (!string.IsNullOrWhiteSpace(planResult.Steps))
                                {
                                    sb.AppendLine("【参考步骤】");
                                    sb.AppendLine(planResult.Steps);
                                    sb.AppendLine("");
                                }
                                sb.AppendLine("【参考SDK文档】");

                                int itemIndex = 0;
                                foreach (var item in planResult.Items)
                                {
                                    itemIndex++;
                                    UpdateStatus($"Retrieving...\n[{itemIndex}/{planResult.Items.Count}]\n{item.Name}");
                                    await Task.Delay(50);

                                    // Exact lookup first; on a miss the planned item becomes a
                                    // retrieval query taking the top hit, e.g.
                                    // {Rhino.Geometry.Circle, Struct, "create a circle"} gives
                                    // "Type:Struct;Name:Rhino.Geometry.Circle;Summary:create a
                                    // circle".
                                    GraphNode node = rag.FindExactMatch(item.Name, item.Type);

                                    if (node == null)
                                    {
                                        string query = $"Type:{item.Type};Name:{item.Name};Summary:{item.Usage}";
                                        var candidates = await rag.RetrieveBestMatchAsync(query, item.Type, 1);
                                        node = candidates.FirstOrDefault();
                                    }

                                    // A node is used only if its Type string equals the planned
                                    // Type exactly. Otherwise the item is listed as NOT FOUND,
                                    // even when retrieval returned a node.
                                    if (node != null && node.Type == item.Type)
                                    {
                                        // FullName is preferred; Name is the fallback when
                                        // FullName is null or empty.
                                        string name = !string.IsNullOrEmpty(node.FullName) ? node.FullName : node.Name;
                                        sb.AppendLine($"DEFINITION: ({item.Type}) {name}");
                                        sb.AppendLine(node.Signature);
                                        sb.AppendLine(node.Summary?.Trim() ?? "(No description)");

                                        var extended = rag.GetExtendedDetails(node);
                                        if (extended.Count > 0)
                                        {
                                            sb.AppendLine(node.Type == "Method" ? "OVERLOADS:" : "MEMBERS:");

                                            // Simplify makes one extra model call per item that
                                            // has extended details, sending "- signature //
                                            // summary" lines and appending the reply verbatim.
                                            if (simplify)
                                            {
                                                var rawSb = new StringBuilder();
                                                foreach (var m in extended)
                                                {
                                                    rawSb.AppendLine($"- {m.Signature} // {m.Summary}");
                                                }

                                                UpdateStatus($"Simplifying...\n{item.Name}");
                                                var filteredResult = await FilterRelevantDocsAsync(
                                                    api, question, node.Name, rawSb.ToString());

                                                sb.AppendLine(filteredResult);
                                            }
                                            else
                                            {
                                                // The unfiltered listing shows member type and
                                                // signature only, without summaries.
                                                foreach (var m in extended)
                                                {
                                                    sb.AppendLine($"  - [{m.Type}] {m.Signature}");
                                                }
                                            }
                                        }
                                        sb.AppendLine("");
                                        sb.AppendLine("----------------------------------------");
                                        sb.AppendLine("");
                                    }
                                    else
                                    {
                                        sb.AppendLine($"{item.Name} ({item.Type}) -> NOT FOUND");
                                        sb.AppendLine("");
                                    }
                                }
                                // The report is published only after all items finish; an
                                // exception discards everything gathered so far.
                                _cachedReport = sb.ToString();
                            }
                            catch (Exception ex)
                            {
                                _cachedReport = $"Error: {ex.Message}\n{ex.StackTrace}";
                            }
                            finally
                            {
                                // The flag is cleared before the forced re-solve so that solve
                                // outputs the report. If Run is still true then (a toggle rather
                                // than a button), it starts another run.
                                _isProcessing = false;
                                UpdateStatus("Done");
                                RhinoApp.InvokeOnUiThread(new Action(() => ExpireSolution(true)));
                            }
                        });
                        DA.SetData(0, "Processing...");
                        return;
                    }
                }
            }

            // Reached when Run is false.
            Message = _isProcessing ? _statusMessage : "Idle";
            DA.SetData(0, _cachedReport);
        }

        /// <summary>
        /// Empty defaults let the JSON-error path return a plan with no items, which the caller
        /// treats as a failure.
        /// </summary>
        private class PlanningResult
        {
            public string Steps { get; set; } = "";
            public List<RagIntent> Items { get; set; } = new List<RagIntent>();
        }

        /// <summary>
        /// Expects free-text steps followed by one JSON array. The JSON starts at the first '['
        /// that opens an object, so a '[' inside the steps text stays in the steps. A reply that is
        /// not valid JSON gives an empty plan, which the caller reports as "Planning Failed"; an API
        /// or network error goes to the caller, which reports its message.
        /// </summary>
        private async Task<PlanningResult> PlanRequirementsAsync(QwenApiService api, string userQuery)
        {
            string systemPrompt = @"你是一个Grasshopper中Python模块的脚本程序专家,善于使用RhinoCommon 8 进行建模任务。
请根据用户的建模需求，完成以下两步：
1. 先用清晰地拆解出实现该功能所需的几个主要建模步骤。
2. 然后，在步骤之后，严格只输出一个 JSON 数组，列出实现上述步骤可能用到的 RhinoCommon 核心类或方法(System.Math等除外)。
JSON 数组格式：[{ ""Name"": ""Rhino.Geometry.Circle"", ""Type"": ""Struct"", ""Usage"": ""create a circle"" }]
不要包含Markdown格式（如 ```json），只输出纯文本步骤和JSON。";

            try
            {
                var reply = await api.ChatCompletionAsync(userQuery, 0.1, 0.9, systemPrompt);
                string content = reply.Content.Trim();
                string steps = content;
                string jsonPart = "[]";
                // Example: "1. Draw circle\n[{...}]" splits into steps "1. Draw circle" and JSON
                // from '['. With no match, the whole reply is the steps and jsonPart stays "[]".
                var jsonStart = Regex.Match(content, @"\[\s*\{");
                int jsonStartIndex = jsonStart.Success ? jsonStart.Index : -1;
                if (jsonStartIndex >= 0)
                {
                    steps = content.Substring(0, jsonStartIndex).Trim();
                    jsonPart = content.Substring(jsonStartIndex);
                }

                jsonPart = QwenApiService.CleanJsonString(jsonPart);
                // A JSON "null" deserializes to null and is replaced by an empty list.
                var items = JsonConvert.DeserializeObject<List<RagIntent>>(jsonPart) ?? new List<RagIntent>();
                return new PlanningResult { Steps = steps, Items = items };
            }
            catch (JsonException) { return new PlanningResult(); }
        }

        /// <summary>
        /// Asks the model to keep only relevant signatures. Any exception returns the unfiltered
        /// list, so Simplify never fails the report.
        /// </summary>
        private async Task<string> FilterRelevantDocsAsync(QwenApiService api, string userQuery, string className, string rawSignatures)
        {
            if (string.IsNullOrWhiteSpace(rawSignatures)) return "No members found.";

            string systemPrompt = @"你是一个 RhinoCommon API 助手。
你的任务是根据用户的【建模需求】和给定的【类名】，从下方提供的【成员/重载列表】中，筛选出最可能实际用到的特定函数签名。
规则：
1. 忽略不相关的重载（例如过时的、参数极其复杂的如果不必要）。
2. 只保留最核心、最常用的重载。
3. 请直接输出筛选后的结果列表，保持原有格式，不要添加任何解释性文字或 Markdown 代码块标记。";

            string userMessage = $"【用户建模需求】: {userQuery}\n\n【当前类名】: {className}\n\n【待筛选列表】:\n{rawSignatures}\n\n请输出筛选结果：";
            try
            {
                var reply = await api.ChatCompletionAsync(userMessage, 0.1, 0.9, systemPrompt);
                // Strips ```csharp and bare ``` fences anywhere in the reply, not only at its
                // ends.
                return reply.Content.Replace("```csharp", "").Replace("```", "").Trim();
            }
            catch { return rawSignatures; }
        }

        protected override Bitmap Icon => Properties.Resources.database;
        /// <summary>
        /// Identifies the component in saved Grasshopper files; changing it breaks existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F28FE35B-60F7-4DD9-8F7C-052349F2BB2E");
    }
}
