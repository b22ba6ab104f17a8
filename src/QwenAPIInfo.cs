using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace QwenAPI
{
    /// <summary>
    /// Assembly metadata that Grasshopper reads when it loads the GHA library.
    /// </summary>
    public class QwenAPIInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get
            {
                return "QwenAPI";
            }
        }
        public override Bitmap Icon
        {
            get
            {
                //Return a 24x24 pixel bitmap to represent this GHA library.
                return QwenAPI.Properties.Resources.qwenlogo;
            }
        }
        public override string Description
        {
            get
            {
                //Return a short string describing the purpose of this GHA library.
                return "Use Qwen API to write python 3 codes for in Grasshopper.";
            }
        }
        public override Guid Id
        {
            get
            {
                // Identifies the plugin assembly. It must stay fixed and must differ from every
                // component GUID.
                return new Guid("c155208c-2e5d-4ad3-a9a2-afb7369a0f95");
            }
        }

        public override string AuthorName
        {
            get
            {
                //Return a string identifying you or your company.
                return "Example Author, Example School of Architecture";
            }
        }
        public override string AuthorContact
        {
            get
            {
                //Return a string representing your preferred contact details.
                return "author@mail.example";
            }
        }

        public override string AssemblyVersion
        {
            get
            {
                // Read from the compiled assembly, so it always matches the build's assembly
                // version.
                return GetType().Assembly.GetName().Version.ToString();
            }
        }
    }
}
