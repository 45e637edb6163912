namespace TorsaZa.Common.Constants
{
    /// <summary>
    /// The tray calls only the main API; ApiHelper maps it onto the service's own API selection.
    /// </summary>
    public enum TargetApi
    {
        Api
    }
}
