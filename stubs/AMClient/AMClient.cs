// Stand-in for the client module AMClient, its data library and its PowerShell host, which are not to be had here:
// only the members that this back end calls. Settings are values of the registry key
// HKLM\Software\Automation Machine; the local data cache is LocalPath\Cache\CurrentCache\<Environment>.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data;

namespace AutomationMachine.Data
{
    /// <summary>
    /// Reads the client's settings
    /// </summary>
    public static class Registry
    {
        internal const string SettingsKey = @"Software\Automation Machine";

        internal const string SettingsPath = @"HKEY_LOCAL_MACHINE\" + SettingsKey;

        public static string GetAMEnvironment() => GetSetting("Environment");

        public static string GetLocalPath() => GetSetting("LocalPath");

        /// <summary>
        /// Reads a setting through a key that is closed after, so that Mono reads the value anew each time
        /// </summary>
        internal static string GetSetting(string name)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return (string)key?.GetValue(name);
            }
        }
    }

    /// <summary>
    /// Reads an environment from a data cache folder
    /// </summary>
    public class DataReader
    {
        public DataReader(string cachePath, Guid environmentId)
        {
            using (var file = File.OpenRead(Path.Combine(cachePath, environmentId + ".xml")))
            {
                Environment = (Environment)new XmlSerializer(typeof(Environment)).Deserialize(file);
            }
        }

        public Environment Environment { get; }
    }

    /// <summary>
    /// Collections, packages and variables of an environment
    /// </summary>
    public class Environment
    {
        public List<Collection> Collections { get; set; }

        public List<Package> Packages { get; set; }

        public List<Variable> Variables { get; set; }

        public static string ExpandEnvironmentVariables(string text) => System.Environment.ExpandEnvironmentVariables(text);

        public Variable GetVariable(Guid id, Guid parentId, Collection collection) => GetVariables(collection.Id).FirstOrDefault(v => v.Id == id && v.ParentId == parentId);

        public Variable GetVariable(Guid id, Guid parentId, Package package) => GetVariables(package.Id).FirstOrDefault(v => v.Id == id && v.ParentId == parentId);

        public IEnumerable<Variable> GetVariables(Guid collectionId) => Variables.Where(v => v.ScopeId == collectionId);

        /// <summary>
        /// Variables scoped to the package, the computer or the collection, most specific first
        /// </summary>
        public IEnumerable<Variable> GetVariables(Guid collectionId, Guid computerId, Guid packageId) => new[] { packageId, computerId, collectionId }.SelectMany(GetVariables);
    }

    public class Collection
    {
        public Guid Id { get; set; }
    }

    public class Package
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public PackageCategory PackageCategory { get; set; }
    }

    public class PackageCategory
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A plugin setting (ParentId: the plugin) scoped to a collection, computer or package
    /// </summary>
    public class Variable
    {
        public Guid Id { get; set; }

        public Guid ParentId { get; set; }

        public Guid ScopeId { get; set; }

        public dynamic Value { get; set; }
    }
}

namespace AutomationMachine.PowerShellHost
{
    /// <summary>
    /// The client's PowerShell host
    /// </summary>
    public class AMPSHost : System.Management.Automation.Host.PSHost
    {
    }
}

namespace AMClient
{
    /// <summary>
    /// The module's commands and variables, as the PowerShell engine calls them
    /// </summary>
    public static class Module
    {
        public static DataManager AMDataManager { get; } = new DataManager();

        private static string CachePath => Path.Combine(Registry.GetLocalPath(), "Cache", "CurrentCache");

        private static AutomationMachine.Data.Environment Cache => new DataReader(CachePath, new Guid(Registry.GetAMEnvironment())).Environment;

        public static void EnableAMMaintenance() => Microsoft.Win32.Registry.SetValue(Registry.SettingsPath, "Maintenance", 1);

        public static void InvokeAMPackagePlugin(string id, string pluginID)
        {
            var package = new Guid(id);
            var status = Cache.Packages.Any(p => p.Id == package) ? "Completed" : "Error";
            Microsoft.Win32.Registry.SetValue($@"{Registry.SettingsPath}\Tracking\{package}\{new Guid(pluginID)}", "Status", status);
        }

        public static Collection GetAMCollection(bool current) => Cache.Collections.FirstOrDefault(c => c.Id == new Guid(Registry.GetSetting("Collection")));

        public static string UpdateAMCache()
        {
            var file = Registry.GetAMEnvironment() + ".xml";
            var cachePath = CachePath;
            Directory.CreateDirectory(cachePath);
            File.Copy(Path.Combine(Registry.GetSetting("DataPath"), file), Path.Combine(cachePath, file), true);
            return $"Copied {file} to {cachePath}";
        }
    }

    /// <summary>
    /// The module's $AMDataManager
    /// </summary>
    public class DataManager
    {
        public string RebootPreference { get; set; }
    }
}
