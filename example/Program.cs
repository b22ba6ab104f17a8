// Plays Grasshopper's part for QwenAPI.gha: loads the plug-in, lists its objects, then drives the
// component whose nickname is given with a session read from standard input:
//   Name=value  sets that input (by name or nickname)
//   Models=X    selects item X of the Qwen Models list and wires its output into the Model input
//   solve       solves; a pressed Button (Run, Undo) goes back to false and solves again
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

public static class Program
{
    private static readonly string[] Buttons = { "Run", "Undo" };

    public static int Main(string[] args)
    {
        var (info, objects) = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QwenAPI.gha"));
        Console.WriteLine($"{info.Name} {info.AssemblyVersion} [{info.Id}] icon {info.Icon.Width}x{info.Icon.Height}");
        Console.WriteLine($"  {info.Description}\n  by {info.AuthorName} <{info.AuthorContact}>");
        foreach (var o in objects)
            Console.WriteLine($"{o.Category} > {o.SubCategory}: {o.Name} ({o.NickName}) icon {o.Icon_24x24.Width}x{o.Icon_24x24.Height}");
        var models = objects.OfType<GH_ValueList>().First();
        Console.WriteLine($"{models.NickName}: {string.Join(", ", models.ListItems.Select(i => i.Name))}; output {models.FirstSelectedItem.Value}");
        if (args.Length == 0) return 0;

        var component = objects.OfType<GH_Component>().First(o => o.NickName == args[0]);
        component.SolutionEnd += (s, e) => Print(component);
        string line;
        while ((line = Console.ReadLine()) != null) Apply(component, models, line);
        return 0;
    }

    /// <summary>Finds the plug-in's GH_AssemblyInfo and object types and creates them.</summary>
    public static (GH_AssemblyInfo, List<GH_DocumentObject>) Load(string ghaPath)
    {
        var types = Assembly.LoadFrom(ghaPath).GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).Single();
        var objects = types.Where(t => typeof(GH_DocumentObject).IsAssignableFrom(t)).Select(t => (GH_DocumentObject)Activator.CreateInstance(t)).ToList();
        return (info, objects);
    }

    public static void Apply(GH_Component component, GH_ValueList models, string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("> " + line);
        if (line == "solve") { Solve(component); return; }

        int eq = line.IndexOf('=');
        string name = line.Substring(0, eq), value = line.Substring(eq + 1);
        object data = value;
        if (name == models.NickName || name == models.Name)
        {
            models.SelectItem(models.ListItems.FindIndex(i => i.Name == value));
            (name, data) = ("Model", models.FirstSelectedItem.Value);
        }
        component.Inputs.First(p => p.Name == name || p.NickName == name).Value = data;
    }

    /// <summary>Solves; after a Run press, runs the queued UI work until the component solves itself again.</summary>
    public static void Solve(GH_Component component, int timeoutMs = 120000)
    {
        component.ExpireSolution(true);
        var pressed = component.Inputs.Where(p => Buttons.Contains(p.Name) && Convert.ToString(p.Value).ToLowerInvariant() == "true").ToList();
        if (pressed.Count == 0) return;
        pressed.ForEach(p => p.Value = false);
        component.ExpireSolution(true);
        if (!pressed.Any(p => p.Name == "Run")) return;

        bool solved = false;
        EventHandler onSolved = (s, e) => solved = true;
        component.SolutionEnd += onSolved;
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!solved && DateTime.Now < deadline) RhinoApp.RunUiWork(100);
        component.SolutionEnd -= onSolved;
    }

    private static void Print(GH_Component component)
    {
        Console.WriteLine($"[{component.NickName}] Message: {component.Message}");
        foreach (var output in component.Outputs)
            foreach (var data in output.Data)
                Console.WriteLine($"  {output.Name}: {Convert.ToString(data).Replace("\n", "\n    ")}");
    }
}
