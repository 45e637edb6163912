using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Keeps the built-in administrator account disabled, as DisableGuestAccount does the guest account.
    /// </summary>
    public class DisableLocalAdministratorAccount : DisableGuestAccount
    {
        public DisableLocalAdministratorAccount(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
            : base(evroRiaAction, globalOps)
        {
        }

        protected override string AccountType => "Admin";
    }
}
