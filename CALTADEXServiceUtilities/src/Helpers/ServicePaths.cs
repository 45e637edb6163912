/*
 * Builds the full paths of two text files in the SysInfo.AssemblyPath folder, joined with a
 * backslash.
 */
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.Utilities.Helpers
{
    public class ServicePaths
    {
        public static string OpsPoliciesTxt { get => $"{SysInfo.AssemblyPath}\\opspolicies.txt"; }
        public static string ConfigurationTxt { get => $"{SysInfo.AssemblyPath}\\configurations.txt"; }
    }
}
