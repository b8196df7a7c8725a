/*
 * Shared constants grouped in nested static classes. Deployment holds the task names for plugin
 * deploy and remove.
 */
namespace MiveRel.vCenterPlugin.Common
{
    public static class PluginCommonConstants
    {
        /// <summary>
        /// Deployment constants
        /// </summary>
        public static class Deployment
        {
            public const string PLUGIN_TASK_DEPLOY = "DeployPlugin";
            public const string PLUGIN_TASK_REMOVE = "RemovePlugin";
        }
    }
}
