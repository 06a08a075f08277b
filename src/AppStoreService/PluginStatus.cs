using System;

namespace AppStoreService
{
    /// <summary>
    /// Class represents Enum of Plugin statuses from Registry
    /// </summary>
    public enum PluginStatus { Unknown, Disabled, Processing, Completed, Error };
}
