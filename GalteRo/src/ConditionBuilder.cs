/*
 * Decides whether a policy's conditions hold for one item. ProcessCondition joins the conditions
 * with All or Any, and CompareConditionToItem handles each one. For each condition it looks up the
 * condition type by id and picks a comparison helper from the operator id. That helper then
 * switches on the type's ConditionType, reads the item property with the matching generic type,
 * and compares it with the condition's string Value. List and tag helpers scan element collections
 * or tags from TagHelper, and the application check also reads Cache.ApplicationRisks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public class ConditionBuilder
    {
        /// <summary>
        /// Evaluates the whole condition set against one item and returns false instead of throwing
        /// when anything fails.
        /// </summary>
        public static bool ProcessCondition(OpsConditionMatch matchType, OpsItem opsItem, IEnumerable<OpsPolicyCondition> opsConditions)
        {
            var isMatch = false;

            try
            {
                // LINQ All and Any short-circuit, so later conditions are not evaluated once the
                // result is known. On an empty set, All yields true and Any yields false. A null
                // set throws, so the catch below returns false.
                isMatch =  matchType == OpsConditionMatch.All ? opsConditions.All(x => CompareConditionToItem(opsItem, x)) :
                                                                opsConditions.Any(x => CompareConditionToItem(opsItem, x));
            }
            catch (Exception e)
            {
                // Any exception from any condition makes the whole set false. This holds even
                // under All with a negated operator, so one faulty condition cannot turn a set
                // into a match.
                Log.Exception(e);
                isMatch = false;
            }

            return isMatch;
        }

        /// <summary>
        /// Maps an operator id to a comparison. Each helper receives the looked-up condition type,
        /// so it can read the item property with the right type.
        /// </summary>
        public static bool CompareConditionToItem(OpsItem opsItem, OpsPolicyCondition opsCondition)
        {
            var conditionType = OpsConditionType.FindByID(opsCondition.OpsConditionId);

            // Operators 2 and 6 invert their positive helper. Any case where that helper returns
            // false, such as an unsupported type, therefore becomes true for them. Unknown
            // operator ids fall to the default and never match.
            switch (opsCondition.OpsOperatorId)
            {
                case 1: //Equal To
                    return GetMatchCondition(opsItem, opsCondition, conditionType);
                case 2: //Not Equal To
                    return !GetMatchCondition(opsItem, opsCondition, conditionType);
                case 3: //Starts With
                    return GetStartsWithCondition(opsItem, opsCondition, conditionType);
                case 4: //Ends With
                    return GetEndsWithCondition(opsItem, opsCondition, conditionType);
                case 5: //Contains
                    return GetContainsCondition(opsItem, opsCondition, conditionType);
                case 6: //Does Not Contain
                    return !GetContainsCondition(opsItem, opsCondition, conditionType);
                case 7: //Matches
                    return GetRegexMatchesCondition(opsItem, opsCondition, conditionType);
                case 8: //Less Than
                    return GetLessThanCondition(opsItem, opsCondition, conditionType);
                case 9: //Less Than or Equal To
                    return GetLessThanOrEqualCondition(opsItem, opsCondition, conditionType);
                case 10: //Greater Than
                    return GetGreaterThanCondition(opsItem, opsCondition, conditionType);
                case 11: //Greater Than or Equal To
                    return GetGreaterThanOrEqualCondtion(opsItem, opsCondition, conditionType);
                default: return false;

            }
        }

        /// <summary>
        /// Numeric comparisons support only Int and Long condition types; every other type returns
        /// false. For example, property 5 and Value "3" give 5 &gt;= 3, which is true.
        /// </summary>
        private static bool GetGreaterThanOrEqualCondtion(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.Int:
                    var intProp = conditionType.GetPropertyValue<int>(opsItem);
                    return intProp >= opsCondition.Value.ToSafeInt();
                case ConditionType.Long:
                    var longProp = conditionType.GetPropertyValue<long>(opsItem);
                    return longProp >= opsCondition.Value.ToSafeLong();
                default: return false;

            }
        }

        /// <summary>
        /// Strict version of the comparison above: property 3 and Value "3" give false here.
        /// </summary>
        private static bool GetGreaterThanCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.Int:
                    var intProp = conditionType.GetPropertyValue<int>(opsItem);
                    return intProp > opsCondition.Value.ToSafeInt();
                case ConditionType.Long:
                    var longProp = conditionType.GetPropertyValue<long>(opsItem);
                    return longProp > opsCondition.Value.ToSafeLong();
                default: return false;
            }
        }

        private static bool GetLessThanOrEqualCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.Int:
                    // Convert.ToInt32 is given a value that is already an int, so the result
                    // equals the property value.
                    var intProp = System.Convert.ToInt32(conditionType.GetPropertyValue<int>(opsItem));
                    return intProp <= opsCondition.Value.ToSafeInt();
                case ConditionType.Long:
                    var longProp = conditionType.GetPropertyValue<long>(opsItem);
                    return longProp <= opsCondition.Value.ToSafeLong();
                default: return false;
            }
        }

        /// <summary>
        /// Same Int/Long rule as the other numeric helpers: property 2 and Value "10" give 2 &lt;
        /// 10, which is true.
        /// </summary>
        private static bool GetLessThanCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.Int:
                    var intProp = conditionType.GetPropertyValue<int>(opsItem);
                    return intProp < opsCondition.Value.ToSafeInt();
                case ConditionType.Long:
                    var longProp = conditionType.GetPropertyValue<long>(opsItem);
                    return longProp < opsCondition.Value.ToSafeLong();
                default: return false;

            }
        }

        /// <summary>
        /// Regex matching is case-sensitive and finds a match anywhere in the text unless the
        /// pattern is anchored. For example, "adm" matches "sysadmin", while "^adm" does not.
        /// </summary>
        private static bool GetRegexMatchesCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.CreatedByList:
                    try
                    {
                        // An invalid pattern, a null pattern or a null list element throws an
                        // ArgumentException or a subclass of it. The catch logs a warning and
                        // treats it as no match.
                        return AnyElementRegexIsMatch(conditionType.GetPropertyValue<List<string>>(opsItem), opsCondition.Value);
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Warning(ex.Message);
                        return false;
                    }
                default:
                    var stringProp = conditionType.GetPropertyValue<string>(opsItem);
                    // A null property is rejected before Regex.IsMatch, which would otherwise
                    // throw for null input.
                    if (stringProp == null)
                        return false;
                    try
                    {
                        return Regex.IsMatch(stringProp, opsCondition.Value);
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Warning(ex.Message);
                        return false;
                    }
            }

        }


        /// <summary>
        /// Case-insensitive suffix test: both sides are lowered, so "Setup.EXE" ends with ".exe".
        /// For CreatedByList, a match on any single element is enough.
        /// </summary>
        private static bool GetEndsWithCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.CreatedByList:
                    return AnyElementEndsWith(conditionType.GetPropertyValue<List<string>>(opsItem), opsCondition.Value);
                default:
                    var stringProp = conditionType.GetPropertyValue<string>(opsItem);
                    return stringProp.ToSafeLower().EndsWith(opsCondition.Value.ToSafeLower());
            }
        }

        /// <summary>
        /// Case-insensitive prefix test, built the same way as the suffix helper: both sides are
        /// lowered first.
        /// </summary>
        private static bool GetStartsWithCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.CreatedByList:
                    return AnyElementStartsWith(conditionType.GetPropertyValue<List<string>>(opsItem), opsCondition.Value);
                default:
                    var stringProp = conditionType.GetPropertyValue<string>(opsItem);
                    return stringProp.ToSafeLower().StartsWith(opsCondition.Value.ToSafeLower());
            }
        }


        /// <summary>
        /// Chooses a containment test by condition type: certificates, a list of strings, a tag or
        /// string, a normalized registry path, or plain text.
        /// </summary>
        private static bool GetContainsCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.CertList:
                    return CertContains(conditionType.GetPropertyValue<List<EvroRiaCert>>(opsItem), opsCondition.Value);
                case ConditionType.CreatedByList:
                    return AnyElementContains(conditionType.GetPropertyValue<List<string>>(opsItem), opsCondition.Value);
                case ConditionType.StringOrTag:
                    var stringProp = conditionType.GetPropertyValue<string>(opsItem);
                    // A Value beginning with "tag:" switches to tag lookup. Replace removes every
                    // occurrence of "tag:" from the Value, not only the leading one, before it is
                    // used as the tag id. A null Value throws here, and ProcessCondition's catch
                    // handles it.
                    if (opsCondition.Value.StartsWith("tag:"))
                        return AnyElementTagContains(stringProp, opsCondition.Value.Replace("tag:", ""));
                    else
                        return opsCondition.Value.IsMatchOrContains(stringProp);
                case ConditionType.RegistryChange:
                    //convert HKlm to HKEY_LOCAL_MACHINE and HKCu and HKEY_CURRENT_USER, to allow for comparisons
                    var opsConditionValue = ServiceHelper.FormatRegistryValueForComparison(opsCondition.Value.ToSafeString());

                    // The normalized condition value is the receiver and the item property is the
                    // argument, the same order used for the other IsMatchOrContains calls.
                    return opsConditionValue.IsMatchOrContains(conditionType.GetPropertyValue<string>(opsItem));
                default:
                    var prop = conditionType.GetPropertyValue<string>(opsItem);
                    return opsCondition.Value.IsMatchOrContains(prop);
            }

        }

        /// <summary>
        /// Handles operators 1 and 2. String and unrecognized condition types fall through to
        /// IsMatchOrEqual, with the condition value as the receiver.
        /// </summary>
        private static bool GetMatchCondition(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            switch (conditionType.ConditionType)
            {
                case ConditionType.Int:
                    return conditionType.GetPropertyValue<int>(opsItem) == opsCondition.Value.ToSafeInt();
                case ConditionType.Category:
                case ConditionType.Country:
                case ConditionType.Risk:
                    return IsCategoryCountryOrRiskMatches(opsItem, opsCondition, conditionType);
                case ConditionType.Application:
                    return IsApplicationMatches(opsItem, opsCondition, conditionType);
                case ConditionType.Long:
                    return conditionType.GetPropertyValue<long>(opsItem) == opsCondition.Value.ToSafeLong();
                case ConditionType.Bool:
                    return conditionType.GetPropertyValue<bool>(opsItem) == opsCondition.Value.ToSafeBool();
                case ConditionType.PolicyAction:
                    // A Value of "99" matches any item that PolicyAction.IsBlocked reports as
                    // blocked, without reading the property. Otherwise the integer property is
                    // compared with the numeric Value, so "99" can also match an item whose
                    // property is 99.
                    return (PolicyAction.IsBlocked(opsItem.PolicyAction) && opsCondition.Value == "99") || conditionType.GetPropertyValue<int>(opsItem) == opsCondition.Value.ToSafeInt();
                case ConditionType.CertList:
                    return CertMatches(conditionType.GetPropertyValue<List<EvroRiaCert>>(opsItem), opsCondition.Value);
                case ConditionType.CreatedByList:
                    return AnyElementMatches(conditionType.GetPropertyValue<List<string>>(opsItem), opsCondition.Value);
                case ConditionType.IPAddress:
                    return IsIPAddressMatches(opsItem, opsCondition, conditionType);
                case ConditionType.StringOrTag:
                    return StringOrTagMatches(opsItem, opsCondition, conditionType);
                case ConditionType.RegistryChange:
                    //convert HKlm to HKEY_LOCAL_MACHINE and HKCu and HKEY_CURRENT_USER, to allow for comparisons
                    var opsConditionValue = ServiceHelper.FormatRegistryValueForComparison(opsCondition.Value.ToSafeString());

                    return opsConditionValue.IsMatchOrEqual(conditionType.GetPropertyValue<string>(opsItem));
                case ConditionType.String:
                default:
                    return opsCondition.Value.IsMatchOrEqual(conditionType.GetPropertyValue<string>(opsItem));
            }
        }

        /// <summary>
        /// Checks in order: missing source address, then tag reference, then CIDR range, then plain
        /// match or equality. Only the first rule that applies is used.
        /// </summary>
        private static bool IsIPAddressMatches(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            
            var ipAddressValue = conditionType.GetPropertyValue<string>(opsItem);

            // This guard reads opsItem.SourceIPAddress directly rather than the property selected
            // by the condition type. It returns false only when that address is empty and the
            // selected property is not.
            if (string.IsNullOrEmpty(opsItem.SourceIPAddress) && !string.IsNullOrEmpty(ipAddressValue)) //handle empty IP address in Ops where a value is present in rules
                return false;
            else if (opsCondition.Value.StartsWith("tag:")) //handle IP address tags
                return AnyElementTagIsMatch(ipAddressValue, opsCondition.Value.Replace("tag:", ""));
            else if (opsCondition.Value.Contains("/")) //handle CIDR
            {
                //convert our IP address to an ipAdress object to do our comparison. 
                IPAddress ip;
                return IPAddress.TryParse(ipAddressValue, out ip) && NetworkServices.IsIPAddressInRange(ip, opsCondition.Value);
            }
            else
                return opsCondition.Value.IsMatchOrEqual(ipAddressValue);
        }

        /// <summary>
        /// Like the "tag:" handling in the IP check, but uses IsMatchOrEqual rather than a CIDR
        /// test for the non-tag case.
        /// </summary>
        private static bool StringOrTagMatches(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            var stringValue = conditionType.GetPropertyValue<string>(opsItem);

            if (opsCondition.Value.StartsWith("tag:"))
                return AnyElementTagIsMatch(stringValue, opsCondition.Value.Replace("tag:", ""));
            else
                return opsCondition.Value.IsMatchOrEqual(stringValue);

        }

        /// <summary>
        /// Starts with a case-insensitive equality check. After that, cached risk data can narrow a
        /// match but can never create one.
        /// </summary>
        private static bool IsApplicationMatches(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {
            var matching = false;
            var opsItemAppValue = conditionType.GetPropertyValue<string>(opsItem);


            // With no application value on the item there is nothing to compare, so the result is
            // false.
            if (opsItemAppValue == null)
                return matching;

            if (opsItemAppValue.Equals(opsCondition.Value, StringComparison.OrdinalIgnoreCase))
                matching = true;

            // Cache.ApplicationRisks is keyed by the item's hash code. The narrowing below applies
            // only when an entry exists for that key and the item's value parses as a Guid.
            var itemHash = opsItem.GetHashCode();
            Guid applicationId;
            if (matching && Cache.ApplicationRisks.ContainsKey(itemHash) && Guid.TryParse(opsItemAppValue, out applicationId))
            {
                var appRisk = Cache.ApplicationRisks[itemHash];
                // An empty MatchingApplicationIds list leaves the equality result unchanged. A
                // non-empty list requires the application id to be in it.
                if (appRisk.MatchingApplicationIds.Any())
                    matching = appRisk.MatchingApplicationIds.Contains(applicationId);
            }

            return matching;
        }

        /// <summary>
        /// Selects the branch by the condition's own id rather than by ConditionType. An empty
        /// Value never matches, and a null property list throws, which ProcessCondition catches.
        /// </summary>
        private static bool IsCategoryCountryOrRiskMatches(OpsItem opsItem, OpsPolicyCondition opsCondition, OpsConditionType conditionType)
        {

            if (string.IsNullOrEmpty(opsCondition.Value))
                return false;


            if (opsCondition.OpsConditionId == (int) OpsConditionType.Category)
            {
                // Category matches when any category string on the item equals the Value, ignoring
                // case.
                return conditionType.GetPropertyValue<List<string>>(opsItem).Any(c => c.Equals(opsCondition.Value, StringComparison.OrdinalIgnoreCase));
            }
            else if (opsCondition.OpsConditionId == (int) OpsConditionType.Country)
            {
                // Country matching uses the same case-insensitive any-element test as category.
                return conditionType.GetPropertyValue<List<string>>(opsItem).Any(cs => cs.Equals(opsCondition.Value, StringComparison.OrdinalIgnoreCase));
            }
            else if (opsCondition.OpsConditionId == (int) OpsConditionType.Risk)
            {
                int riskValue;
                // Risk values are compared as integers. Value "3" against risks [1, 3] gives true,
                // and a non-numeric Value such as "high" gives false before the list is read.
                return int.TryParse(opsCondition.Value, out riskValue) && conditionType.GetPropertyValue<List<int>>(opsItem).Any(r => r == riskValue);

            }
            else
                return false;
        }

        /// <summary>
        /// Matches when the lowered Value occurs inside any certificate's sha or subject, so a
        /// partial thumbprint is enough. Unlike the string-list helpers, this one has no null
        /// guard.
        /// </summary>
        public static bool CertContains(List<EvroRiaCert> certs, string value)
        {
            return certs.Any(c => c.sha.ToLower().Contains(value.ToLower()) || c.subject.ToLower().Contains(value.ToLower()));
        }

        /// <summary>
        /// Requires a whole-field, case-insensitive equality on either the sha or the subject of
        /// some certificate.
        /// </summary>
        public static bool CertMatches(List<EvroRiaCert> certs, string value)
        {
            return certs.Any(c => c.sha.Equals(value, StringComparison.OrdinalIgnoreCase) || c.subject.Equals(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null list is treated as empty and returns false. Each element is passed to
        /// IsMatchOrEqual with the condition value as the receiver.
        /// </summary>
        public static bool AnyElementMatches(List<string> elements, string value)
        {
            if (elements != null)
            {
                foreach (string element in elements)
                {
                    if (value.IsMatchOrEqual(element))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test over a list of strings: it stops at the first element
        /// that contains the Value.
        /// </summary>
        public static bool AnyElementContains(List<string> elements, string value)
        {
            if (elements != null)
            {
                foreach (string element in elements)
                {
                    if (element.ToSafeLower().Contains(value.ToSafeLower()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Both sides are lowered, so "AdminUser" starts with "admin".
        /// </summary>
        public static bool AnyElementStartsWith(List<string> elements, string value)
        {
            if (elements != null)
            {
                foreach (string element in elements)
                {
                    if (element.ToSafeLower().StartsWith(value.ToSafeLower()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false for a null list and stops at the first element whose lowered text ends
        /// with the lowered Value.
        /// </summary>
        public static bool AnyElementEndsWith(List<string> elements, string value)
        {
            if (elements != null)
            {
                foreach (string element in elements)
                {
                    if (element.ToSafeLower().EndsWith(value.ToSafeLower()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Exceptions from Regex.IsMatch are not caught here. GetRegexMatchesCondition turns them
        /// into a logged warning and a false result.
        /// </summary>
        public static bool AnyElementRegexIsMatch(List<string> elements, string pattern)
        {
            if (elements != null)
            {
                for (int i = 0; i < elements.Count; i++)
                {
                    if (Regex.IsMatch(elements[i], pattern))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the item value to tags and requires a tag whose string form equals tagId,
        /// ignoring case. For example, "tag:" followed by a full tag Guid matches only that tag.
        /// </summary>
        public static bool AnyElementTagIsMatch(string optItemValue, string tagId)
        {
            if (string.IsNullOrEmpty(tagId))
            {
                return false;
            }

            var itemTags = new List<Guid>();
            bool isMatching = false;

            try
            {
                IPAddress ipAddress;
                // A value that parses as an IP address is looked up by address, with an empty
                // first argument. Any other value, including null, is looked up as text.
                if (IPAddress.TryParse(optItemValue, out ipAddress))
                {
                    itemTags.AddRange(TagHelper.GetTags("", ipAddress));
                }
                else
                    itemTags.AddRange(TagHelper.GetTags(optItemValue));

                foreach (var tag in itemTags)
                {
                    // Tag Guids are compared through their string form, so tagId must use the same
                    // Guid text format to be equal.
                    if (tag.ToSafeString().ToLower() == tagId.ToLower())
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in tag lookup is logged as a warning and counts as no match.
                Log.Warning(ex.Message);
                return false;
            }

            // Reached only when no tag equalled tagId, so the result is false.
            return isMatching;
        }

        /// <summary>
        /// Same tag lookup as AnyElementTagIsMatch, but it uses substring containment. A fragment
        /// of a Guid, such as its first group, matches every tag whose text contains it.
        /// </summary>
        public static bool AnyElementTagContains(string optItemValue, string tagId)
        {
            if (string.IsNullOrEmpty(tagId))
            {
                return false;
            }

            var itemTags = new List<Guid>();
            bool isMatching = false;

            try
            {
                IPAddress ipAddress;
                // As in the equality variant, IP-shaped values take the address-based tag lookup.
                if (IPAddress.TryParse(optItemValue, out ipAddress))
                {
                    itemTags.AddRange(TagHelper.GetTags("", ipAddress));
                }
                else
                    itemTags.AddRange(TagHelper.GetTags(optItemValue));

                foreach (var tag in itemTags)
                {
                    // Both sides are lowered before the substring test, so the case of tagId does
                    // not matter.
                    if (tag.ToSafeString().ToLower().Contains(tagId.ToLower()))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
                return false;
            }

            // Reached only when no tag contains tagId, so the result is false.
            return isMatching;
        }
    }
}
