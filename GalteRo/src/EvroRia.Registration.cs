using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        public static void RegisterComputer()
        {
            try
            {
                Log.Info($"Service Starting; PID: {Process.GetCurrentProcess().Id}");

                if (!string.IsNullOrEmpty(Reg.ComputerId))
                {
                    WebResponseValidator.LoadPrivateKey();
                    Tasks.ServiceCheckin(false);
                    return;
                }

                SetRecoveryOptions("SolbeDor");

                int wait = 2000;
                string computerName = "";
                string promoCode = "";

                NewComputer newComputer = null;
                ServiceConsole.WriteLine("Registering New Computer");
                using (var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia\CustomValues"))
                {
                    if (regKey != null)
                    {
                        computerName = Convert.ToString(regKey.GetValue("ComputerName"));
                        promoCode = Convert.ToString(regKey.GetValue("PromoCode"));
                    }
                }

                while (newComputer == null)
                {
                    var result = string.Empty;
                    var apiUrl = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/ServiceRegister?key=" + Reg.GroupKey + "&hostname=" + SysInfo.HostName + "&osTypeId=" + 1;

                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
                        request.Timeout = 300000;
                        request.Method = "GET";
                        request.ContentType = "application/json";
                        request.Headers.Add("computername", computerName);
                        request.Headers.Add("promocode", promoCode);
                        request.Headers.Add("OSBase64", Base64Encode(SysInfo.OS.ToString()));
                        request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);

                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                            {
                                result = streamReader.ReadToEnd();
                            }
                        }

                        newComputer = JsonConvert.DeserializeObject<NewComputer>(result);

                        if (newComputer != null && newComputer.IsValid)
                        {
                            if (WebResponseValidator.SavePrivateKey(newComputer.PrivateKey))
                            {
                                WebResponseValidator.PrivateKey = newComputer.PrivateKey;

                                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
                                {
                                    key.SetValue("ComputerAuthKey", newComputer.AuthKey, RegistryValueKind.String);
                                }

                                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
                                {
                                    key.SetValue("ComputerId", newComputer.ComputerId, RegistryValueKind.String);
                                }

                                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
                                {
                                    key.SetValue("PolicyVersion", 0, RegistryValueKind.DWord);
                                }

                                Log.Warning($"Computer Registered ComputerId:{newComputer.ComputerId} - {Reg.ComputerId} using PID: {Process.GetCurrentProcess().Id}");
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex.Message + apiUrl.Split('?')[0], ex);
                        ////bad key, proxy server or something not good.
                        Thread.Sleep(wait);
                        //keep increasing it as long as it isn't too high
                        wait = GetWaitTime(wait);
                    }
                }

                LoadDefaultEnforceExecuteFlagList();
                Tasks.ServiceCheckin(false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static void LoadDefaultEnforceExecuteFlagList()
        {
            try
            {
                if (Reg.EnforceExecuteFlagList.Length != 0) return;

                var lst = new System.Collections.Generic.List<string>()
                    {
                        "msi:msiexec.exe",
                        "ps1:powershell.exe",
                        "xpi:firefox.exe",
                        "dll:powershell.exe",
                        "js:wscript.exe",
                        "exe:installutil.exe",
                        "dll:installutil.exe",
                        "bat:cmd.exe",
                        "cmd:cmd.exe",
                        "ps1:pwsh.exe",
                        "bat:svchost.exe",
                        "cmd:svchost.exe",
                        "py:py.exe",
                        "py:python.exe",
                        "vbs:wscript.exe",
                        "vbs:cscript.exe",
                        "jar:java.exe",
                        "jar:javaw.exe"
                    };
                Reg.EnforceExecuteFlagList = lst.ToArray();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static int GetWaitTime(int waitTimeMS)
        {
            if (waitTimeMS <= 2000)
                return 5000;
            else if (waitTimeMS == 5000)
                return 15000;
            else if (waitTimeMS == 15000)
                return 60000;
            else
            {
                if (waitTimeMS * 2 < 30 * 60 * 1000)
                    return waitTimeMS * 2;
                return 30 * 60 * 1000;
            }
        }
    }
}
