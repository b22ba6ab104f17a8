/*
 * Grasshopper value list of Qwen models. Each item shows a Chinese display name and outputs the
 * API model identifier as a string. The first entry is selected when the list is created.
 */
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QwenAPI
{
    public class ModelsComponent : GH_ValueList
    {
        public ModelsComponent()
        {
            Name = "Qwen Models";
            NickName = "Models";
            Description = "Select a Qwen model (displays Chinese name, outputs API string)";
            Category = "AI";
            SubCategory = "GenPyAgent";
            PopulateList();
        }
        /// <summary>
        /// Keyed by display name, so a duplicate display name makes ToDictionary throw during type
        /// initialisation.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNameToValue = new[]
        {
            ("通义千问Plus", "qwen-plus"),
            ("通义千问Max", "qwen3-max"),
            ("通义千问Flash", "qwen-flash"),
            ("通义千问Long", "qwen-long"),

            ("通义千问Coder-plus", "qwen3-coder-plus"),
            ("通义千问Coder-flash", "qwen3-coder-flash"),

            ("通义千问3-80b-a3b-instruct", "qwen3-next-80b-a3b-instruct"),
            ("通义千问3-235b-a22b-instruct", "qwen3-235b-a22b-instruct-2507"),

        }.ToDictionary(x => x.Item1, x => x.Item2);

        private void PopulateList()             
        {
            // Cleared first so repeated population does not duplicate items.
            ListItems.Clear();

            foreach (var kv in DisplayNameToValue)
            {
                // The value-list expression is evaluated, so the identifier is wrapped in quotes
                // to yield text: "\"qwen-plus\"" outputs qwen-plus.
                ListItems.Add(new GH_ValueListItem(
                    kv.Key,                 
                    $"\"{kv.Value}\""
                ));
            }

            // The first entry maps to qwen-plus, the same default as the RAG component's Model
            // input.
            if (ListItems.Count > 0)
                SelectItem(0);
        }

        public override Guid ComponentGuid => new Guid("FC062E4E-600B-4C8B-93FF-CA57A359C611");
        protected override Bitmap Icon => Properties.Resources.modellogo;
    }
}
