/*
 * Declares the configuration-manager operations a service implementation must supply; each takes a
 * computer identifier and an authorization key, and together they fetch policy and button-action
 * lists, insert logon values and health-center alerts, and request a password of a given length.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data.SqlTypes;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;
using System.Linq.Expressions;
using CALTADEX.Service.Common.Models;


namespace CALTADEX.Service.Utilities
{
    public interface IConfigMgrHelper
    {
        List<TWPolicy> FetchPolicyConfiguration(string computerId, string authKey);
        /// <summary>
        /// Callers may omit actionTypeID, which then defaults to null.
        /// </summary>
        List<TWAction> FetchServiceAgentButtonAction(string computerId, string authKey, int? actionTypeID = null);
        bool InsertLogonValues(string computerId, string authKey, List<LogonValuesModel> logonValues);
        TWAPS RequestTWAPSPassword(string computerId, string authKey, int passwordLen);

        bool InsertHealthCenterAlertMessage(string computerId, string authKey, string targetURL, string apiURL, IHealthCenterAlert healthCenterAlert);
    }

}
