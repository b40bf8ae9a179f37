// Stand-in for the host application's component configuration: a document is the file
// <component>.<document>.xml beside the program.
using System;
using System.IO;
using System.Xml.Linq;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.Configuration.ComponentConfiguration
{
    public interface IQueryComponentConfiguration
    {
        XDocument GetConfigurationDocument(string component, string document);
    }

    [Export(typeof(IQueryComponentConfiguration), IsSingleton = true)]
    internal class ComponentConfiguration : IQueryComponentConfiguration
    {
        public XDocument GetConfigurationDocument(string component, string document)
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, component + "." + document + ".xml"));
        }
    }
}
