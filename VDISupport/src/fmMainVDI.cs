using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Interfaces;
using TorsaZa.Common.Models;

namespace VDISupport
{
    /// <summary>
    /// The tray's hidden main window on a VDI computer: it keeps the maintenance mode window
    /// running, which shows itself while an endable mode is active, and hands it the
    /// organization's applications to catalog captured files under.
    /// </summary>
    public class fmMainVDI : Form
    {
        private readonly IMaintenanceMode _maintenanceMode = new fmMaintenanceModeVDI();

        public fmMainVDI()
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Shown += (sender, e) => Hide();
            Task.Run(() => _maintenanceMode.FillApplicationList(GetApplicationList()));
        }

        /// <summary>
        /// GET api/VDI/ApplicationList with the headers the maintenance mode calls send; an empty
        /// list when the API can't be reached.
        /// </summary>
        private static List<ApplicationList> GetApplicationList()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("AuthKey", RegistrySettings.ComputerAuthKey);
                    client.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                    var json = client.DownloadString(ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/VDI/ApplicationList?computerid=" + RegistrySettings.ComputerId);
                    return JsonConvert.DeserializeObject<List<ApplicationList>>(json) ?? new List<ApplicationList>();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new List<ApplicationList>();
            }
        }
    }
}
