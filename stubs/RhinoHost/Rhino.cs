// Stand-in for the parts of RhinoCommon (Rhino 8) that QwenAPI calls: the UI thread's queue and
// the Python 3 language of Rhino.Runtime.Code. Python scripts are compiled with the machine's
// python3; Rhino's own modules are not there, so only their syntax is checked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Rhino.Runtime.Code.Diagnostics;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

        /// <summary>Queues the call for the host's UI thread; it never runs on the calling thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => Queue.Add(() => method.DynamicInvoke(args));

        /// <summary>Host side: runs the next queued call on this thread, or gives false when none comes in time.</summary>
        public static bool RunUiWork(int timeoutMs)
        {
            if (!Queue.TryTake(out var work, timeoutMs)) return false;
            work();
            return true;
        }
    }
}

namespace Rhino.Runtime.Code
{
    public static class RhinoCode
    {
        public static LanguageRegistry Languages { get; } = new LanguageRegistry();
    }

    public class Code
    {
        private readonly string _text;
        public List<Diagnostic> Diagnostics { get; } = new List<Diagnostic>();
        internal Code(string text) { _text = text; }

        /// <summary>Compiles the script with python3; a SyntaxError becomes an Error diagnostic with Python's message.</summary>
        public void Run(RunContext context)
        {
            Diagnostics.Clear();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, _text);
            var start = new ProcessStartInfo("python3", $"-c \"import sys; sys.excepthook = lambda t, e, tb: print(f'{{t.__name__}}: {{e.msg}} (script, line {{e.lineno}})', file=sys.stderr); compile(open(sys.argv[1]).read(), 'script', 'exec')\" \"{file}\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var python = Process.Start(start))
            {
                string error = python.StandardError.ReadToEnd();
                python.WaitForExit();
                File.Delete(file);
                if (python.ExitCode != 0) Diagnostics.Add(new Diagnostic(DiagnosticSeverity.Error, error.Trim()));
            }
        }
    }
}

namespace Rhino.Runtime.Code.Languages
{
    public sealed class LanguageSpec
    {
        public static LanguageSpec Python { get; } = new LanguageSpec();
    }

    public class LanguageRegistry
    {
        public PythonLanguage QueryLatest(LanguageSpec spec) => spec == LanguageSpec.Python ? new PythonLanguage() : null;
    }

    public class PythonLanguage
    {
        public Code CreateCode(string text) => new Code(text);
    }
}

namespace Rhino.Runtime.Code.Execution
{
    public class RunContext
    {
        public RunContext(bool captureStdout, bool captureStderr) { }
    }
}

namespace Rhino.Runtime.Code.Diagnostics
{
    public enum DiagnosticSeverity { Info, Warning, Error }

    public class Diagnostic
    {
        public DiagnosticSeverity Severity { get; }
        public string Message { get; }
        public Diagnostic(DiagnosticSeverity severity, string message) { Severity = severity; Message = message; }
        public override string ToString() => Message;
    }
}
