/*
 * Identifies the logging component, which picks the process name in log sources.
 */
namespace CALTADEX.Service.Logger
{
    public enum CallerProcess
    {
        Default,
        Service,
        Tray,
        Driver,
        Remediator
    }
}
