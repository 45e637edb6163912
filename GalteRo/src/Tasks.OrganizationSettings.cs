using System;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        /// <summary>
        /// Update the Organization settings. Used to control Hash, Cert and Exception options for an organization.
        /// </summary>
        public static void UpdateOrganizationSettings()
        {
            var returnValue = "";
            try
            {
                returnValue = Reg.OrganizationSettings;
                if (!string.IsNullOrEmpty(returnValue))
                {
                    EvroRia.OrgSettings = (OrganizationSetting)JsonConvert.DeserializeObject(returnValue, typeof(OrganizationSetting));
                    if (TLService.HasApplicationAudit || TLService.HasElevation || TLService.HasDefaultDeny || TLService.HasRingFencing)
                    {
                        Reg.DisableCertAndHash = 0;
                    }
                    else
                    {
                        Reg.DisableCertAndHash = 1;
                    }

                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


    }
}
