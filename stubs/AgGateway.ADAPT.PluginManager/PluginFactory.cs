// Stand-in for the AgGateway ADAPT framework's plugin manager (assembly AgGateway.ADAPT.PluginManager)
// and the DataProvider helper of the ADAPT sample tooling, written for this project. The factory loads
// the plugin assemblies (*.dll) of the folder it is given and makes one of each public IPlugin class;
// the provider lists them by name, imports a data card with every plugin that supports it and exports
// through the plugin it is given. The initialise string is not handed on: IPlugin has no set-up member
// here, as the one plugin of this build (stubs/AdaptJsonPlugin) needs none.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using AgGateway.ADAPT.ApplicationDataModel.ADM;

namespace AgGateway.ADAPT.PluginManager
{
    public class PluginFactory
    {
        internal List<IPlugin> Plugins { get; } = new List<IPlugin>();

        public PluginFactory(string pluginDirectory)
        {
            foreach (var file in Directory.GetFiles(pluginDirectory, "*.dll"))
            {
                var pluginTypes = Assembly.LoadFrom(file).GetExportedTypes()
                    .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                Plugins.AddRange(pluginTypes.Select(t => (IPlugin)Activator.CreateInstance(t)));
            }
        }
    }
}

namespace AgGateway.ADAPT.PluginManager.Plugins
{
    public class DataProvider
    {
        /// <summary>Null until Initialize has loaded a plugin folder.</summary>
        public PluginFactory PluginFactory { get; private set; }

        public ObservableCollection<string> AvailablePlugins { get; } = new ObservableCollection<string>();

        public void Initialize(string pluginFolder)
        {
            PluginFactory = new PluginFactory(pluginFolder);
            AvailablePlugins.Clear();
            foreach (var plugin in PluginFactory.Plugins) AvailablePlugins.Add(plugin.Name);
        }

        /// <summary>The loaded plugin of that name; with none of that name, or no plugins loaded, null.</summary>
        public IPlugin GetPlugin(string name) => PluginFactory?.Plugins.FirstOrDefault(p => p.Name == name);

        /// <summary>The data models that the loaded plugins supporting the card at path read from it.</summary>
        public IList<ApplicationDataModel.ADM.ApplicationDataModel> Import(string path, string initializeString)
        {
            var models = new List<ApplicationDataModel.ADM.ApplicationDataModel>();
            foreach (var plugin in PluginFactory.Plugins)
                if (plugin.IsDataCardSupported(path)) models.AddRange(plugin.Import(path));
            return models;
        }

        public static void Export(IPlugin plugin, ApplicationDataModel.ADM.ApplicationDataModel model, string initializeString, string exportPath)
        {
            plugin.Export(model, exportPath);
        }
    }
}
