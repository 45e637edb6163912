using System;

namespace TorsaZa.Common.Models
{
    public class ApplicationList
    {
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
    }
}
