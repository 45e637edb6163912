using System;
using System.Net;

namespace TorsaZa.Common.Helpers
{
    public static class HostnameHelper
    {
        public static string GetComputerName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch
            {
                return Environment.MachineName;
            }
        }
    }
}
