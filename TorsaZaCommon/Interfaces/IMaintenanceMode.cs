using System.Collections.Generic;
using TorsaZa.Common.Models;

namespace TorsaZa.Common.Interfaces
{
    /// <summary>
    /// A maintenance mode window that the main window feeds with the organization's applications.
    /// </summary>
    public interface IMaintenanceMode
    {
        void FillApplicationList(List<ApplicationList> applicationList);
    }
}
