using Microsoft.Win32;
using CALTADEX.Service.Logger;


namespace CALTADEX.Service.Utilities
{

    public partial class Reg
    {

        public static void ToggleElevationProductDriverHook(bool isEnabled)
        {
            if (isEnabled && !IsSystemLimitedUserAction())
            {
                EnableSystemLimitedUserAction();
            }

            ToggleEvroRiaElevationProductDriverHook(isEnabled);
        }

        private static void ToggleEvroRiaElevationProductDriverHook(bool isEnabled)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_evroRiaParameterKey))
                {
                    key.SetValue("DisableElevationConsentHook", isEnabled ? 0 : 1, RegistryValueKind.DWord);
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static bool IsSystemLimitedUserAction()
        {
            try
            {
                return (int)Registry.GetValue(_systemPolicyKey, "EnableLUA", 0) == 1;
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        private static void EnableSystemLimitedUserAction()
        {
            try
            {
                Registry.SetValue(_systemPolicyKey, "EnableLUA", 1, RegistryValueKind.DWord);
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
