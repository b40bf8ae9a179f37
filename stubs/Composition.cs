// Stand-in for the host application's composition attributes: they hand on to MEF
// (System.ComponentModel.Composition), which shares a part by default, so every export is a singleton.
using System;

namespace Galmeria.Phoenix.Composition
{
    public class ExportAttribute : System.ComponentModel.Composition.ExportAttribute
    {
        public ExportAttribute(Type contractType)
            : base(contractType)
        {
        }

        public ExportAttribute(string contractName, Type contractType)
            : base(contractName, contractType)
        {
        }

        public bool IsSingleton { get; set; }
    }

    public class ImportingConstructorAttribute : System.ComponentModel.Composition.ImportingConstructorAttribute
    {
    }

    public class InstanceAttribute : System.ComponentModel.Composition.ImportAttribute
    {
        public bool IsOptional
        {
            get { return this.AllowDefault; }
            set { this.AllowDefault = value; }
        }
    }
}
