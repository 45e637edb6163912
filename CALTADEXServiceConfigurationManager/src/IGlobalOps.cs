/*
 * Declares shared host state and helpers: settable string and nullable-date properties, two
 * read-only strings, a PropertiesLoaded flag alongside GetProperties and SetProperties, and
 * string, file, hosts-list and policy-status helpers.
 */
using System;

namespace CALTADEX.Service.ConfigurationManager
{
    public interface IGlobalOps
    {
        string APIServers { get; set; }
        string APIURL { get; set; }
        string ComputerAuthKey { get; set; }
        string ComputerID { get; set; }
        string CoreAPIServers { get; set; }
        string GroupKey { get; set; }
        /// <summary>
        /// HomePath and RemoteKB have getters only, so callers cannot assign them through this
        /// interface.
        /// </summary>
        string HomePath { get; }
        bool PropertiesLoaded { get; set; }
        string RemoteKB { get; }
        string SecretKey { get; set; }
        string CMVersion { get; set; }
        string EvroRiaVersion { get; set; }
        /// <summary>
        /// This property is a nullable DateTime, so callers must handle a null value before using
        /// it.
        /// </summary>
        DateTime? CMLastRun { get; set; }
        string CMBaseKey { get; set; }
        DateTime? TWAPSPassLastSet { get; set; }
        string TWAPSPassWord { get; set; }

        bool isServerOS();
        bool isDomainController();
        bool isLaptopHW();
        bool AreFilesIdentical(string path1, string path2);
        bool AreFilesIdentical2(string path1, string path2);
        bool CheckHosts(string keyword);
        void GetProperties();
        string Left(string str, int length);
        string MakePass(int len);
        /// <summary>
        /// Unlike the boolean CheckHosts, this returns an int; the target list and a boolean action
        /// flag are passed together.
        /// </summary>
        int ModifyHosts(System.Collections.Generic.List<string> TargetList, bool TargetAction);
        string Right(string str, int length);
        void SetProperties();
        string SetLogonFailMessage(string failCode);
        bool SetPolicyStatusValue(string valueName, int configState);
        int GetPolicyStatusValue(string valueName);
    }
}
