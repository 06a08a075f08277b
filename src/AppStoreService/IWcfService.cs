/*
 * WCF contract, published in the XML namespace "Service", with four operations: run a package
 * plugin for a user, echo a test message, clear a package's tracking registry data, and refresh
 * the local cache.
 */
using System;
using System.ServiceModel;

namespace AppStoreService
{
    /// <summary>
    /// List of Service operations used with WCF
    /// </summary>
    [ServiceContract(Namespace = "Service")]
    public interface IWcfService
    {
        [OperationContract]
        PluginInvocationResult InvokePackagePlugin(string userName, Guid packageId, Guid pluginId);

        [OperationContract]
        string TestFunction(string testMsg);

        [OperationContract]
        void ResetPackageRegistry(Guid packageId);

        [OperationContract]
        bool UpdateAmCache();
    }
}
