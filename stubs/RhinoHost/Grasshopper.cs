// Stand-in for Grasshopper's SDK (Rhino 8), which can't be had here: only the members that
// QwenAPI calls, plus the few that a host needs to create, feed and solve its objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string AssemblyVersion => "";
    }

    public abstract class GH_DocumentObject
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
    }

    /// <summary>An input or output. Value is an input's data (its default until the host sets it); Data is an output's.</summary>
    public class GH_Param
    {
        public string Name, NickName;
        public bool Optional { get; set; }
        public object Value;
        public List<object> Data = new List<object>();
    }

    public class GH_OutputParamManager
    {
        protected readonly List<GH_Param> Params;
        internal GH_OutputParamManager(List<GH_Param> list) { Params = list; }
        public GH_Param this[int index] => Params[index];

        protected int Add(string name, string nickname, object value)
        {
            Params.Add(new GH_Param { Name = name, NickName = nickname, Value = value });
            return Params.Count - 1;
        }

        /// <summary>
        /// The description and access arguments are dropped here, while Grasshopper keeps them on
        /// the parameter it creates.
        /// </summary>
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, null);
    }

    public class GH_InputParamManager : GH_OutputParamManager
    {
        internal GH_InputParamManager(List<GH_Param> list) : base(list) { }
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(name, nickname, @default);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(name, nickname, @default);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(name, nickname, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(name, nickname, @default);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        public readonly List<GH_Param> Inputs = new List<GH_Param>();
        public readonly List<GH_Param> Outputs = new List<GH_Param>();
        public string Message { get; set; }
        /// <summary>Raised after each solution, so that the host can read the outputs.</summary>
        public event EventHandler SolutionEnd;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Inputs));
            RegisterOutputParams(new GH_OutputParamManager(Outputs));
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>With recompute, solves the component again with its current inputs.</summary>
        public void ExpireSolution(bool recompute)
        {
            // Grasshopper's ExpireSolution marks the object expired even without recompute, and
            // with recompute asks its document to schedule a new solution; this stub does nothing
            // for false, and for true clears the outputs, runs SolveInstance at once on the
            // calling thread and raises SolutionEnd before returning.
            if (!recompute) return;
            foreach (var p in Outputs) p.Data.Clear();
            SolveInstance(new DataAccess(this));
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        private class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _owner;
            public DataAccess(GH_Component owner) { _owner = owner; }

            public bool GetData<T>(int index, ref T destination)
            {
                var value = Convert(_owner.Inputs[index].Value, typeof(T));
                if (value == null) return false;
                destination = (T)value;
                return true;
            }

            public bool SetData(int index, object data) => SetDataList(index, new[] { data });

            public bool SetDataList(int index, IEnumerable data)
            {
                _owner.Outputs[index].Data = data.Cast<object>().ToList();
                return true;
            }

            /// <summary>Text, number, integer and boolean conversions as Grasshopper makes them; null when none applies.</summary>
            private static object Convert(object value, Type type)
            {
                if (value == null || type.IsInstanceOfType(value)) return value;
                string text = System.Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                if (type == typeof(string)) return text;
                if (type == typeof(bool) && bool.TryParse(text, out bool flag)) return flag;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return null;
                if (type == typeof(bool)) return number != 0;
                if (type == typeof(int)) return (int)Math.Round(number);
                return type == typeof(double) ? (object)number : null;
            }
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public class GH_String
    {
        public string Value { get; }
        public GH_String(string value) { Value = value; }
        public override string ToString() => Value;
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_ValueListItem
    {
        public string Name { get; }
        /// <summary>
        /// Grasshopper evaluates the expression, so an unquoted number gives a number; this stub's
        /// Value only strips one pair of surrounding quotes and otherwise returns the text
        /// unchanged.
        /// </summary>
        public string Expression { get; }
        public bool Selected { get; set; }
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        /// <summary>The evaluated expression: a quoted string gives the string.</summary>
        public object Value => Expression.Length > 1 && Expression.StartsWith("\"") && Expression.EndsWith("\"")
            ? Expression.Substring(1, Expression.Length - 2) : Expression;
    }

    public abstract class GH_ValueList : GH_DocumentObject
    {
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }
    }
}
