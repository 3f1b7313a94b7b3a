namespace TeldaVan.Core.PluginControl
{
    /// <summary>
    /// Plugin entry point: started when the plugin is loaded and stopped before it is unloaded.
    /// </summary>
    public interface IActivator
    {
        void ActivateAndStart();

        void StopAndDeactivate();
    }
}
