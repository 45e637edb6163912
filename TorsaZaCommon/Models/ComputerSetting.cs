using System;
using System.Collections.Generic;

namespace TorsaZa.Common.Models
{
    /// <summary>
    /// The parts of the service's stored computer settings (registry value ComputerSettingsV6)
    /// that the tray reads.
    /// </summary>
    public class ComputerSetting
    {
        public string ORC { get; set; }
        public List<MaintenanceMode> MaintenanceModes { get; set; } = new List<MaintenanceMode>();
    }

    public class MaintenanceMode
    {
        public Guid MaintenanceId { get; set; }
        public string Type { get; set; }
        public List<string> Users { get; set; } = new List<string>();
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool PermitEnd { get; set; }
    }
}
