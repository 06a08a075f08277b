using System.Runtime.Serialization;

namespace AppStoreService
{
    /// <summary>
    /// Result of a plugin invocation returned over WCF: plugin status and error message
    /// </summary>
    [DataContract]
    public class PluginInvocationResult
    {
        public PluginInvocationResult(PluginStatus status, string errorMessage)
        {
            Status = status;
            ErrorMessage = errorMessage;
        }

        [DataMember]
        public PluginStatus Status { get; private set; }

        [DataMember]
        public string ErrorMessage { get; private set; }
    }
}
