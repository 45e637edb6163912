namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {
        private const string _evroRiaParameterKey = "SYSTEM\\CurrentControlSet\\Services\\EvroRiaDriver\\Parameters";
        private const string _systemPolicyKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
    }
}
