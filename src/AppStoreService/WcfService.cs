/*
 * Exposes WCF operations that run package plugins on this machine and report how they ended.
 * InvokePackagePlugin first clears any earlier error and runs the plugin in a separate PowerShell
 * process. It then reads the Status value that the plugin leaves under the tracking key for that
 * package and plugin. For the security plugin it also adds the caller to the package's primary
 * group, whose name and scope come from the cached data and the current collection. Failures go to
 * the event log and are stored as a ServiceError value beside Status, while UpdateAmCache and
 * GetCurrentCollection run PowerShell inside this process through a runspace.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;

namespace AppStoreService
{
    /// <summary>
    /// Service contract defined for use with WCF and accessible over the communication channel defined
    /// </summary>
    public class WcfService : IWcfService
    {
        /// <summary>
        /// LogEvent creates this source on demand and registers it under EventLogName.
        /// </summary>
        private const string EventSourceName = "AppStore Service";

        private const string EventLogName = "AM";

        /// <summary>
        /// Root under HKEY_LOCAL_MACHINE that holds one subkey per package id; each of those holds
        /// one subkey per plugin id with a Status value and, after a failure, a ServiceError value.
        /// </summary>
        private const string RegistryKeyTracking = @"Software\Automation Machine\Tracking";
        /// <summary>
        /// Name of the value that WriteErrorToRegistry sets and ResetServiceErrorRegistry removes
        /// on a plugin's key.
        /// </summary>
        private const string RegistryValueServiceError = "ServiceError";

        /// <summary>
        /// WCF endpoint method for invoking plugin and updating plugin execution status in the registry
        /// </summary>
        /// <param name="userName">UPN of user requesting application launch: required for adding to group</param>
        /// <param name="packageId">GUID of the target package</param>
        /// <param name="pluginId">GUID of the target plugin</param>
        /// <returns>PluginInvocationResult: status and error message</returns>
        public PluginInvocationResult InvokePackagePlugin(string userName, Guid packageId, Guid pluginId)
        {
            // Every exception below, including the wrapped one from the group step, ends in the
            // outer catch. That catch logs it, records it in the registry and returns an Error
            // result, so the WCF call does not fault.
            try
            {
                LogEvent($"Invoking Plugin: pkgId {packageId} | pluginID {pluginId}", EventLogEntryType.Information);

                // Removes a ServiceError value left by an earlier run before the plugin starts, so
                // a value found afterwards comes from this invocation.
                ResetServiceErrorRegistry(packageId, pluginId);

                // PowerShell arguments: load the module, turn on maintenance, set the reboot
                // preference to Ask, then invoke the plugin; both ids are inserted in hyphenated
                // Guid form inside single quotes.
                string invokePlugin = $@"-command Import-Module AMClient; Enable-AMMaintenance; $AMDataManager.RebootPreference = 'Ask';Invoke-AMPackagePlugin -id '{packageId}' -pluginID '{pluginId}'";
                string powerShellPath = AutomationMachine.Data.Environment.ExpandEnvironmentVariables(@"%windir%\system32\windowspowershell\v1.0\powershell.exe");

                using Process p = new Process
                {
                    StartInfo = {
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        Arguments = invokePlugin,
                        FileName = powerShellPath
                    },
                    EnableRaisingEvents = true
                };

                // Start returns false when no new process was started; that case returns an Error
                // result without writing to the registry.
                if (p.Start())
                {
                    LogEvent($"Starting process with parameters userName: '{userName}'; packageId: '{packageId}'; pluginId '{pluginId}'", EventLogEntryType.Information);
                }
                else
                {
                    var error = $"Unable to start process with parameters userName: '{userName}'; packageId: '{packageId}'; pluginId '{pluginId}'";
                    LogEvent(error, EventLogEntryType.Error);
                    return new PluginInvocationResult(PluginStatus.Error, error);
                }

                // Blocks until the plugin process ends, because its Status value is read only
                // afterwards; with no timeout, the call waits as long as the process runs.
                p.WaitForExit();

                // Reads Status from the tracking key's packageId\pluginId subkey; GetValue gives
                // null when the key or the value is missing.
                var registryStatus = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + RegistryKeyTracking + @"\" + packageId.ToString() + @"\" + pluginId.ToString(), "Status", null);

                if (registryStatus == null)
                {
                    var error = "Plugin status unknown";
                    LogEvent(error, EventLogEntryType.Error);
                    return new PluginInvocationResult(PluginStatus.Error, error);
                }

                var securityPluginId = Guid.Parse("896667bf-44d2-4d4d-aeb3-4ece60dfe264");
                // The parse ignores case, so "completed" yields Completed; text that matches no
                // member leaves pluginStatus at its default, Unknown, because the boolean result
                // is ignored.
                Enum.TryParse(registryStatus, true, out PluginStatus pluginStatus);

                //return if not Security Plugin
                if (pluginId != securityPluginId)
                {
                    return new PluginInvocationResult(pluginStatus, "");
                }

                //From this point forward REGARDLESS of the status of the Security plugin -- always add the user to the primary group
                try
                {
                    // Null comes back when the package is not in the cache or its enabled
                    // variables switch it off; null or empty skips the group step, and the parsed
                    // status is still returned.
                    var groupName = GetPackagePrimaryGroupName(packageId);
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        //get package scope (Local or Domain)
                        var groupScope = GetPackagePrimaryGroupScope();

                        var principalContext = new PrincipalContext(ContextType.Machine);

                        // Only the exact, case-sensitive value Local keeps the machine context;
                        // every other value, including an empty one, switches to the domain
                        // context.
                        if (groupScope != "Local") //Not Local
                        { principalContext = new PrincipalContext(ContextType.Domain); }

                        // A user or group that cannot be found returns an Error result directly
                        // from here, so no ServiceError value is written in these cases.
                        var user = UserPrincipal.FindByIdentity(principalContext, userName);
                        if (user == null)
                        {
                            var error = $"User: '{userName}' cannot be found";
                            LogEvent(error, EventLogEntryType.Error);
                            return new PluginInvocationResult(PluginStatus.Error, error);
                        }

                        var group = GroupPrincipal.FindByIdentity(principalContext, groupName);
                        if (group == null)
                        {
                            var error = $"Group: '{groupName}' cannot be found";
                            LogEvent(error, EventLogEntryType.Error);
                            return new PluginInvocationResult(PluginStatus.Error, error);
                        }

                        // Membership is checked first so that a repeat launch only logs a message
                        // instead of adding the user again; Save commits the new member through
                        // the context.
                        if (user.IsMemberOf(group))
                        {
                            LogEvent($"User '{user}' already in group '{group}'", EventLogEntryType.Information);
                        }
                        else
                        {
                            group.Members.Add(user);
                            group.Save();
                        }
                    }


                    return new PluginInvocationResult(pluginStatus, "");
                }
                catch (Exception ex)
                {
                    // Wraps the failure for the outer catch; for example, an inner message "X"
                    // becomes "Adding user to the package's primary group failed. X".
                    throw new Exception($"Adding user to the package's primary group failed. {ex.Message}", ex);
                }
            }
            catch (Exception e)
            {
                LogEvent(e.Message, EventLogEntryType.Error);
                // The message reaches the ServiceError value only if the tracking root already
                // exists, as WriteErrorToRegistry does not create it.
                WriteErrorToRegistry(packageId, pluginId, e.Message);
                return new PluginInvocationResult(PluginStatus.Error, e.Message);
            }
        }

        /// <summary>
        /// Opens the cache under the local path for the current environment and reads one
        /// security-plugin variable for the current collection; the value is returned as text for
        /// the Local comparison in InvokePackagePlugin.
        /// </summary>
        private static string GetPackagePrimaryGroupScope()
        {
            var instance = AutomationMachine.Data.Registry.GetAMEnvironment();
            var dataStore = new AutomationMachine.Data.DataReader(Path.Combine(AutomationMachine.Data.Registry.GetLocalPath(), @"Cache\CurrentCache"), new Guid(instance));
            var currentCollection = GetCurrentCollection();

            var scope = dataStore.Environment.GetVariable(new Guid("00000000-0000-0000-0000-000000000019"),
                Guid.Parse("896667bf-44d2-4d4d-aeb3-4ece60dfe264"), currentCollection).Value;
            
            return scope.ToString();
        }

        /// <summary>
        /// Builds the group name as expanded prefix + name + suffix; for example, "GS_", "Office"
        /// and "_Users" give "GS_Office_Users". It returns null when the package is missing from
        /// the cache or its enabled variables switch it off.
        /// </summary>
        private static string GetPackagePrimaryGroupName(Guid packageGuid)
        {
            var instance = AutomationMachine.Data.Registry.GetAMEnvironment();

            var dataStore = new AutomationMachine.Data.DataReader(Path.Combine(AutomationMachine.Data.Registry.GetLocalPath(),
                "Cache\\CurrentCache"), new Guid(instance));
            var currentCollection = GetCurrentCollection();

            var securityPluginId = new Guid("896667bf-44d2-4d4d-aeb3-4ece60dfe264");
            
            var package = dataStore.Environment.Packages.FirstOrDefault(p => p.Id == packageGuid);
            if (package == null)
            { 
                return null;
            }
            // Package name and category (empty when the package has none) are placed in this
            // process's environment before the expansions below; being process-wide, they stay set
            // after the call returns.
            Environment.SetEnvironmentVariable("am_pkg_name", package.Name, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("am_pkg_cat", package.PackageCategory == null ? string.Empty : package.PackageCategory.Name, EnvironmentVariableTarget.Process);

            // The collection-level flag must exist and be true, or null is returned. A
            // package-level flag can still switch the package off, but only when it is present and
            // false, so a missing package value counts as enabled.
            var enabled = dataStore.Environment.GetVariables(currentCollection.Id)
                .FirstOrDefault(v => v.Id == new Guid("00000000-0000-0000-0000-000000000001") && v.ParentId == securityPluginId);
            if (enabled != null && enabled.Value)
            {
                var pkgEnabled = dataStore.Environment.GetVariables(currentCollection.Id, Guid.Empty, package.Id)
                .FirstOrDefault(v => v.Id == new Guid("00000000-0000-0000-0000-000000000002") && v.ParentId == securityPluginId);
                if (pkgEnabled != null && !pkgEnabled.Value)
                {
                    return null;
                }

            }
            else
            {
                return null;
            }

            // Prefix and suffix stay empty when their variables are not defined for the
            // collection.
            var groupPrefix = string.Empty;
            var pGroupPrefix = dataStore.Environment.GetVariable(new Guid("00000000-0000-0000-0000-000000000014"),
                securityPluginId, currentCollection);

            if (pGroupPrefix != null)
            {
                groupPrefix = AutomationMachine.Data.Environment.ExpandEnvironmentVariables(pGroupPrefix.Value);
            }

            var groupSuffix = string.Empty;
            var pGroupSuffix = dataStore.Environment.GetVariable(new Guid("00000000-0000-0000-0000-000000000018"),
                securityPluginId, currentCollection);

            if (pGroupSuffix != null)
            {
                groupSuffix = AutomationMachine.Data.Environment.ExpandEnvironmentVariables(pGroupSuffix.Value);
            }

            // Unlike the prefix and suffix, the base name is read under a different parent id,
            // with the package as the scope.
            var groupNamePg = dataStore.Environment.GetVariable(new Guid("00000000-0000-0000-0000-000000000017"),
                Guid.Parse("0008cfe0-532e-462f-99ba-4b5b16cf1754"), package);

            var groupName = AutomationMachine.Data.Environment.ExpandEnvironmentVariables(groupNamePg.Value);

            return groupPrefix + groupName + groupSuffix;
        }
    
        /// <summary>
        /// Returns default collection for the current state
        /// </summary>
        private static AutomationMachine.Data.Collection GetCurrentCollection()
        {
            // Each call builds a fresh runspace with the custom host and runs the query again, so
            // the scope lookup and the name lookup each do their own collection lookup.
            using (var ps = System.Management.Automation.PowerShell.Create())
            {
                var iss = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault();
                using var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(new AutomationMachine.PowerShellHost.AMPSHost(), iss);
                runspace.Open();
                runspace.CreatePipeline();
                ps.Runspace = runspace;

                ps.AddScript("Import-Module AMClient;Get-AMCollection -Current");
                var resultList = ps.Invoke();

                var sb = new System.Text.StringBuilder();
                //Process script errors
                ps.Streams.Error.ToList().ForEach(err =>
                {
                    sb.Append(err);
                });
                // Only the first output object is used, and only when its base object is a
                // Collection.
                if (resultList != null && resultList.Count > 0 && resultList.FirstOrDefault() != null && resultList.FirstOrDefault().BaseObject is AutomationMachine.Data.Collection)
                {
                    return (AutomationMachine.Data.Collection)resultList.FirstOrDefault().BaseObject;
                }

                // Error records are logged only when no collection came back; when a valid result
                // is returned, they are dropped.
                if (sb.Length > 0)
                {
                    LogEvent(sb.ToString(), EventLogEntryType.Error);
                }
            }
            return null;
        }

      
        public bool UpdateAmCache()
        {
            // Unlike GetCurrentCollection, this session state gets a named authorization manager
            // and loads the module up front, so the script only names the command.
            using (var ps = System.Management.Automation.PowerShell.Create())
            {
                var iss = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault();
                iss.AuthorizationManager = new System.Management.Automation.AuthorizationManager("AMPowerShellAppStoreService");
                iss.ImportPSModule(new string[]{"AMClient"});
                using var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(new AutomationMachine.PowerShellHost.AMPSHost(), iss);
                runspace.Open();
                runspace.CreatePipeline();
                ps.Runspace = runspace;
                ps.AddScript("Update-AMCache");
                
                LogEvent("Updating amcache", EventLogEntryType.Information);
                
                // Invoke runs synchronously, so progress and debug records are logged afterwards,
                // one event-log entry each, rather than while the update runs.
                var resultList = ps.Invoke();

                ps.Streams.Progress.ToList().ForEach(msg =>
                {
                    LogEvent(msg.ToString(), EventLogEntryType.Information);
                });
                ps.Streams.Debug.ToList().ForEach(msg =>
                {
                    LogEvent(msg.ToString(), EventLogEntryType.Information);
                });
                // Only the first output object, if there is one, is logged.
                var pso = resultList.FirstOrDefault();
                if (pso != null)
                {
                    LogEvent(pso.ToString(), EventLogEntryType.Information);
                }
                var sb = new System.Text.StringBuilder();
                //Process script errors
                ps.Streams.Error.ToList().ForEach(err =>
                {
                    sb.Append(err);
                });
                // Any error record makes the result false even when output was produced; with no
                // error records, true is returned.
                if (sb.Length > 0)
                {
                    LogEvent(sb.ToString(), EventLogEntryType.Error);
                    return false;
                }
                else 
                {
                    LogEvent("Updating finished", EventLogEntryType.Information);
                }
            }
            return true;
        }
        /// <summary>
        /// Logs messages to the event log
        /// </summary>
        /// <param name="message">message string to log</param>
        /// <param name="eventLogEntryType">appropriate event log entry type for this message</param>
        public static void LogEvent(string message, EventLogEntryType eventLogEntryType)
        {
            // The source is registered under the AM log the first time it is missing; later calls
            // find it and write straight away.
            if (!EventLog.SourceExists(EventSourceName))
            {
                EventLog.CreateEventSource(EventSourceName, EventLogName);
            }

            EventLog.WriteEntry(EventSourceName, message, eventLogEntryType);

            // Messages are also echoed to the console when the process was started with an
            // argument exactly equal to -console.
            if (Environment.GetCommandLineArgs().Any(arg => arg == "-console"))
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Test method for WCF service
        /// </summary>
        /// <param name="testMsg"></param>
        /// <returns></returns>
        public string TestFunction(string testMsg)
        {
            // Echo used to check the channel: "hi" returns "your message is hi".
            return "your message is " + testMsg;
        }

        /// <summary>
        /// Writes error message to the registry error key at [registry key]/ServiceError
        /// and creates them if not present
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="pluginId"></param>
        /// <param name="errorMessage"></param>
        private void WriteErrorToRegistry(Guid packageId, Guid pluginId, string errorMessage)
        {
            // Returns without writing when the tracking root is missing; only the package and
            // plugin levels below it are created here.
            using var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyTracking, true);
            if (reg == null)
            {
                return;
            }

            // CreateSubKey opens the key when it already exists, so a repeat call does no harm;
            // the returned handle is disposed at once and the key is reopened writable below.
            reg.CreateSubKey(packageId.ToString())?.Dispose();
            using (var pkgIdReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyTracking + @"\" + packageId.ToString(), true))
            {
                if (pkgIdReg != null)
                {
                    // The plugin subkey is created only when opening it fails, and it is then
                    // opened again for the write.
                    using (var pluginIdReg = pkgIdReg.OpenSubKey(pluginId.ToString(), true))
                    {
                        if (pluginIdReg == null)
                        {
                            pkgIdReg.CreateSubKey(pluginId.ToString())?.Dispose();
                        }
                    }

                    using (var pluginKey = pkgIdReg.OpenSubKey(pluginId.ToString(), true))
                    {
                        if (pluginKey != null)
                        {
                            // Overwrites any earlier ServiceError, so only the latest message is
                            // kept.
                            pluginKey.SetValue(RegistryValueServiceError, errorMessage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the ServiceError registry entry if it exists
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="pluginId"></param>
        private void ResetServiceErrorRegistry(Guid packageId, Guid pluginId)
        {
            using (var pluginReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyTracking + @"\" + packageId.ToString() + @"\" + pluginId.ToString(), true))
            {
                // DeleteValue throws when the value is absent, hence the check; a missing key
                // means there is nothing to clear.
                if (pluginReg != null && pluginReg.GetValue(RegistryValueServiceError) != null)
                {
                    pluginReg.DeleteValue(RegistryValueServiceError);
                }
            }
        }

        /// <summary>
        /// Deletes a package's whole tracking subtree, removing Status and ServiceError for each of
        /// its plugins; nothing happens when the root or the package key is missing.
        /// </summary>
        public void ResetPackageRegistry(Guid packageId) 
        { 
            using (var trackingReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyTracking, true))
            {
                // DeleteSubKeyTree throws for a missing subkey, so the package key is first looked
                // for among the root's subkey names.
                if (trackingReg != null && trackingReg.GetSubKeyNames().Contains(packageId.ToString()))
                {
                    trackingReg.DeleteSubKeyTree(packageId.ToString());
                }
            }
        }
    }
}
