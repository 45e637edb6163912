namespace CALTADEX.Service.Utilities
{
    using static CALTADEX.Service.Common.Cache;

    public static class Option
    {
        /// <summary>
        /// Gets a value that indicates whether arguments are provided to the application for execution.
        /// </summary>
        public static bool ArgumentsForExecution
        {
            get => GetOption("ArgumentsForExecution");
        }

        /// <summary>
        /// Gets a value that indicates whether arguments are provided to the application for elevation.
        /// </summary>
        public static bool ArgumentsForElevation
        {
            get => GetOption("ArgumentsForElevation");
        }

        /// <summary>
        /// Gets a value indicating whether the OpsCache is disabled.
        /// </summary>
        public static bool DisableOpsCache
        {
            get => GetOption("DisableOpsCache");
        }

        /// <summary>
        /// Retrieves the value of the specified option.
        /// </summary>
        /// <param name="optionName">The name of the option.</param>
        /// <returns>The value of the specified option.</returns>
        private static bool GetOption(string optionName)
        {
            return ComputerSettings.Options.Contains(optionName);
        }
    }
}
