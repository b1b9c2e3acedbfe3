// Stand-in for the AgGateway ADAPT framework's plugin manager (assembly AgGateway.ADAPT.PluginManager)
// and the DataProvider helper of the ADAPT sample tooling, written for this project. Reading and writing
// data cards is the work of ADAPT plugin assemblies, which this build does not have: loading plugins,
// importing and exporting refuse with NotSupportedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;

namespace AgGateway.ADAPT.PluginManager
{
    public class PluginFactory
    {
        internal const string NO_PLUGINS = "ADAPT plugins are not available in this build: the ADAPT framework here is a stand-in that cannot load plugins, so data cards cannot be imported or exported.";

        public PluginFactory(string pluginDirectory)
        {
            throw new NotSupportedException(NO_PLUGINS + " (plugin folder: " + pluginDirectory + ")");
        }
    }
}

namespace AgGateway.ADAPT.PluginManager.Plugins
{
    public class DataProvider
    {
        /// <summary>Null until plugins are loaded, which never succeeds in this build.</summary>
        public PluginFactory PluginFactory { get; private set; }

        public ObservableCollection<string> AvailablePlugins { get; } = new ObservableCollection<string>();

        public void Initialize(string pluginFolder)
        {
            PluginFactory = new PluginFactory(pluginFolder);
        }

        /// <summary>The loaded plugin of that name; with no plugins loaded, null.</summary>
        public IPlugin GetPlugin(string name) => null;

        public IList<ApplicationDataModel.ADM.ApplicationDataModel> Import(string path, string initializeString)
        {
            throw new NotSupportedException(PluginFactory.NO_PLUGINS);
        }

        public static void Export(IPlugin plugin, ApplicationDataModel.ADM.ApplicationDataModel model, string initializeString, string exportPath)
        {
            throw new NotSupportedException(PluginFactory.NO_PLUGINS);
        }
    }
}
