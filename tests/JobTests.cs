/*
 * Runs each component of the QwenAPI plug-in end to end through the example host. The constructor
 * empties the shared server's reply and request queues and loads fresh plug-in objects. Each test
 * then queues the model's replies, feeds Program.Apply the lines a user would type, and checks the
 * component's Message, its outputs and the prompts the server received. The server is one static
 * instance for all tests, so parallel test runs are turned off and each test has the queues to
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DashScope;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each job run as Grasshopper runs it: the plug-in loaded by the example's host, its components
/// fed and solved, the DashScope stand-in answering in-process.
/// </summary>
public class JobTests
{
    private const string Key = "sk-test";
    /// <summary>
    /// A static initializer runs before the first JobTests instance is built, so the server is
    /// listening and DASHSCOPE_BASE_URL is set before any plug-in object is created.
    /// </summary>
    private static readonly DashScopeServer Server = StartServer();
    private readonly GH_AssemblyInfo _info;
    private readonly List<GH_DocumentObject> _objects;
    private readonly GH_ValueList _models;

    private static DashScopeServer StartServer()
    {
        // A fixed port; the test run fails at start if another process holds it.
        var server = new DashScopeServer(18181, Key);
        Environment.SetEnvironmentVariable("DASHSCOPE_BASE_URL", server.BaseUrl);
        return server;
    }

    public JobTests()
    {
        // Replies that an earlier test queued but never used would otherwise answer this test's
        // first requests.
        while (Server.Replies.TryDequeue(out _)) { }
        while (Server.Requests.TryDequeue(out _)) { }
        (_info, _objects) = Program.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QwenAPI.gha"));
        // Single makes the tests fail if the plug-in exports no value list or more than one.
        _models = _objects.OfType<GH_ValueList>().Single();
    }

    private GH_Component Run(string nickName, params string[] lines)
    {
        // Apply's "solve" presses buttons as the example host does: a Run or Undo set to true is
        // reset to false and solved again, and after Run the call pumps RhinoApp's UI queue until
        // SolutionEnd fires again or 120 s pass.
        var component = _objects.OfType<GH_Component>().Single(o => o.NickName == nickName);
        foreach (var line in lines) Program.Apply(component, _models, line);
        return component;
    }

    private static void Reply(params string[] replies) { foreach (var r in replies) Server.Replies.Enqueue(r); }
    /// <summary>
    /// Joins the output's items with newlines; an output with no items gives "".
    /// </summary>
    private static string Output(GH_Component c, string name) => string.Join("\n", c.Outputs.Single(o => o.Name == name).Data);
    /// <summary>
    /// Embedding requests have no messages and are skipped, so index 1 is the second chat request;
    /// each entry is the content of that request's last message.
    /// </summary>
    private static string[] Prompts() => Server.Requests.Where(r => r["messages"] != null).Select(r => (string)r["messages"].Last["content"]).ToArray();

    private const string Circle = "```python\na = rg.Circle(rg.Plane.WorldXY, 5)\n```";
    private const string Extrusion = "```python\na = rg.Extrusion.Create(rg.Circle(5).ToNurbsCurve(), 10, True)\n```";

    [Fact]
    public void PluginLoadsWithItsInfoAndFourObjects()
    {
        Assert.Equal("QwenAPI", _info.Name);
        Assert.Equal(new Guid("c155208c-2e5d-4ad3-a9a2-afb7369a0f95"), _info.Id);
        Assert.Equal("1.0.0.0", _info.AssemblyVersion);
        Assert.Equal(24, _info.Icon.Width);
        // Sorted, so the order in which the assembly exports its types does not matter.
        Assert.Equal(new[] { "AutoCode+RAG", "CodeGen", "Models", "RhinoComRAG" }, _objects.Select(o => o.NickName).OrderBy(n => n));
        Assert.All(_objects, o => Assert.Equal("AI/GenPyAgent/24", $"{o.Category}/{o.SubCategory}/{o.Icon_24x24.Height}"));
    }

    [Fact]
    public void ModelsListOutputsTheSelectedModelIdIntoTheRequest()
    {
        Assert.Equal(8, _models.ListItems.Count);
        Assert.Equal("qwen-plus", _models.FirstSelectedItem.Value);
        Reply(Circle);
        // Apply selects the item named in the Models line and writes its value into the Model
        // input, and the test expects that value as the request's model.
        Run("CodeGen", "Prompt=circle", "Key=" + Key, "Models=通义千问Coder-plus", "Run=true", "solve");
        Assert.Equal("qwen3-coder-plus", (string)Server.Requests.Single()["model"]);
    }

    [Fact]
    public void CodeGenTakesTheCodeBlockAndCountsTokens()
    {
        Reply("Here it is:\n" + Circle);
        var c = Run("CodeGen", "Prompt=draw a circle", "Key=" + Key, "Temp=0.2", "Run=true", "solve");
        var request = Server.Requests.Single();
        // Temp arrives as the text "0.2" and must reach the request as a number; top_p is never
        // set in the session, so 0.9 has to come from the component itself.
        Assert.Equal(0.2, (double)request["temperature"]);
        Assert.Equal(0.9, (double)request["top_p"]);
        Assert.Equal("a = rg.Circle(rg.Plane.WorldXY, 5)", Output(c, "Code"));
        // The backreference makes Cur and Acc equal after the first call, e.g. "✅ Tokens: Cur=12 |
        // Acc=12".
        Assert.Matches("^✅ Tokens: Cur=(\\d+) \\| Acc=\\1$", c.Message);
        Assert.Contains("\"status\":\"Success\"", Output(c, "Json"));
        Assert.StartsWith("[USER]: draw a circle\n[ASSISTANT]: Here it is:", Output(c, "History"));
    }

    [Fact]
    public void CodeGenMultiTurnSendsEarlierPromptsAndCodeAndUndoGoesBackOneStep()
    {
        Reply(Circle, Extrusion);
        // Run=true is given again before the second solve because the first solve set it back to
        // false.
        var c = Run("CodeGen", "Prompt=draw a circle", "Key=" + Key, "Multi=true", "Run=true", "solve", "Prompt=extrude it", "Run=true", "solve");
        var second = Prompts()[1];
        Assert.Contains("【当前任务】: extrude it", second);
        Assert.Contains("1. draw a circle", second);
        Assert.Contains("a = rg.Circle(rg.Plane.WorldXY, 5)", second);
        Assert.Contains("Extrusion.Create", Output(c, "Code"));

        Run("CodeGen", "Undo=true", "solve");
        Assert.Equal("a = rg.Circle(rg.Plane.WorldXY, 5)", Output(c, "Code"));
        Assert.Equal(2, c.Outputs.Single(o => o.Name == "History").Data.Count);
    }

    [Fact]
    public void CodeGenReportsAnApiErrorForAWrongKey()
    {
        // No reply is queued, since a wrong key gets a 401 before the server takes any reply.
        var c = Run("CodeGen", "Prompt=draw a circle", "Key=sk-wrong", "Run=true", "solve");
        Assert.Equal("❌ Error: API Error: Invalid API-key provided.", c.Message);
    }

    private const string Broken = "```python\nimport Rhino.Geometry as rg\na = rg.Extrusion.Create(rg.Circle(5).ToNurbsCurve(), 10, True\n```";
    private const string Items = "[{\"Name\": \"Rhino.Geometry.Extrusion.Create\", \"Type\": \"Method\", \"Usage\": \"extrude\"}]";

    [Fact]
    public void AutoFixRetriesASyntaxErrorWithTheTracebackAndDocsFromTheDatabase()
    {
        // The replies answer, in order, the first code request, the request for SDK items, and the
        // fix request.
        Reply(Broken, Items, Extrusion);
        var c = Run("AutoCode+RAG", "Prompt=extrude a circle", "Key=" + Key, "Run=true", "solve");
        Assert.StartsWith("✅ Success (Att 2)", c.Message);
        Assert.Equal("a = rg.Extrusion.Create(rg.Circle(5).ToNurbsCurve(), 10, True)", Output(c, "Code"));
        var fix = Prompts()[2];
        // The text of this SyntaxError comes from the Rhino stub's python3 compile of the broken
        // reply.
        Assert.Contains("SyntaxError: '(' was never closed", fix);
        Assert.Contains("--- SDK Item: Extrusion.Create(Curve planarCurve, double height, bool cap) ---", fix);
    }

    /// <summary>A canvas that reads each output item slowly, as a solution running beside the request would.</summary>
    private class SlowReader : IGH_DataAccess
    {
        public bool GetData<T>(int index, ref T destination) => false;
        public bool SetData(int index, object data) => true;
        /// <summary>
        /// Sleeps 300 ms per item, so a solve through this reader is still going through the
        /// History list while the request started by the solve above adds to it.
        /// </summary>
        public bool SetDataList(int index, IEnumerable data) { foreach (var _ in data) Thread.Sleep(300); return true; }
    }

    [Fact]
    public void AutoFixHistoryCanBeReadWhileTheRequestAddsToIt()
    {
        Reply(Circle, Extrusion);
        var c = Run("AutoCode+RAG", "Prompt=draw a circle", "Key=" + Key, "Multi=true", "Run=true", "solve", "Prompt=extrude it", "Run=true");
        c.ExpireSolution(true);
        // SolveInstance is protected, so it is invoked through reflection to solve the component
        // with the slow reader on the test thread.
        typeof(GH_Component).GetMethod("SolveInstance", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new SlowReader() });
        // Setting Run to false means any solve started by the queued UI work does not ask for
        // another request.
        Program.Apply(c, _models, "Run=false");
        // Runs queued UI calls on the test thread until none arrives within a second.
        while (RhinoApp.RunUiWork(1000)) { }
        Assert.StartsWith("✅ Success (Att 1)", c.Message);
    }

    [Fact]
    public void AutoFixStopsAfterRoundRetries()
    {
        // With Round=1 only the first attempt and one retry are made: two code requests and one
        // item request make the three prompts, so the final Circle reply is never used.
        Reply(Broken, Items, Broken, Circle);
        var c = Run("AutoCode+RAG", "Prompt=extrude a circle", "Key=" + Key, "Round=1", "Run=true", "solve");
        Assert.StartsWith("❌ Failed after 1 retries", c.Message);
        Assert.Equal(3, Prompts().Length);
        Assert.Equal("", Output(c, "Code"));
    }

    /// <summary>
    /// Two steps followed by five SDK items: a struct and a class found by full name, a method with
    /// overloads, the short name "Divide", which the report is expected to show as
    /// Curve.DivideByCount, and an Enum that is expected to come back NOT FOUND.
    /// </summary>
    private const string Plan = "1. Circle.\n2. Divide it into [8] parts.\n[\n" +
        "{\"Name\": \"Rhino.Geometry.Circle\", \"Type\": \"Struct\", \"Usage\": \"circle\"},\n" +
        "{\"Name\": \"Rhino.Geometry.Curve.Split\", \"Type\": \"Method\", \"Usage\": \"split\"},\n" +
        "{\"Name\": \"Divide\", \"Type\": \"Method\", \"Usage\": \"divide the curve into equal length segments\"},\n" +
        "{\"Name\": \"Rhino.Geometry.Point\", \"Type\": \"Class\", \"Usage\": \"point object\"},\n" +
        "{\"Name\": \"Rhino.Geometry.Torus\", \"Type\": \"Enum\", \"Usage\": \"torus\"}]";

    [Fact]
    public void RagReportsThePlanWithDocsFromTheDatabase()
    {
        Reply(Plan);
        var report = Output(Run("RhinoComRAG", "Prompt=divide a circle", "Key=" + Key, "Run=true", "solve"), "Report");
        Assert.Contains("【任务】:divide a circle\n\n【参考步骤】\n1. Circle.\n2. Divide it into [8] parts.\n\n【参考SDK文档】\n", report.Replace("\r", ""));
        Assert.Contains("DEFINITION: (Struct) Rhino.Geometry.Circle\npublic struct Circle\nRepresents a circle in 3D.\nMEMBERS:\n  - [Method] Circle(Plane plane, double radius)", report);
        Assert.Contains("OVERLOADS:\n  - [Method] Curve.Split(double t)\n  - [Method] Curve.Split(IEnumerable<double> t)\n", report);
        Assert.Contains("DEFINITION: (Method) Rhino.Geometry.Curve.DivideByCount", report);
        Assert.Contains("MEMBERS:\n  - [Method] Point(Point3d location)\n\n", report);
        Assert.Contains("Rhino.Geometry.Torus (Enum) -> NOT FOUND", report);
    }

    [Fact]
    public void RagSimplifyReplacesEachMemberListWithTheModelsChoice()
    {
        // Cuts the plan after the first object: IndexOf finds the "}," that closes the Circle
        // item, Substring keeps up to that "}" and "]" closes the array. The second reply answers
        // the simplify request.
        Reply(Plan.Substring(0, Plan.IndexOf("},") + 1) + "]", "- Circle(Plane plane, double radius)");
        var report = Output(Run("RhinoComRAG", "Prompt=circle", "Key=" + Key, "Simplify=true", "Run=true", "solve"), "Report");
        Assert.Contains("MEMBERS:\n- Circle(Plane plane, double radius)\n\n", report);
        // The simplify prompt must still carry Circle's full member list, such as ToNurbsCurve,
        // from which the model picks.
        Assert.Contains("- Circle.ToNurbsCurve() // Constructs", Prompts()[1]);
    }

    [Fact]
    public void RagReadsTheDatabaseGivenInItsInput()
    {
        string path = Path.Combine(Path.GetTempPath(), "empty-test.db");
        // Creates an empty LiteDB file, so a NOT FOUND for Circle shows that the component read
        // this file and not its embedded database.
        new LiteDB.LiteDatabase(path).Dispose();
        Reply(Plan);
        var report = Output(Run("RhinoComRAG", "Prompt=circle", "Key=" + Key, "Database=" + path, "Run=true", "solve"), "Report");
        Assert.Contains("Rhino.Geometry.Circle (Struct) -> NOT FOUND", report);
    }
}
