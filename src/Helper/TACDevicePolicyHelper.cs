/*
 * Stores the current proxy-policy result as Base64-encoded JSON in TACProxyOutput.json under the
 * common data folder and reads it back; Save treats the instance itself as a TACDevicePolicy.
 * Before writing, Save sets PolicyStatus and loads the previously saved record. It copies that
 * record's operation and proxy kind into the ProxyOutputDecision instance and combines them with
 * that instance's outcome flags to choose the Operation (Added, Updated, Removed or Missing). The
 * record is written only when its policy is neither None nor Version and at least one outcome flag
 * is set. The string helpers turn proxy lists into one distinct, separator-joined value, or a
 * default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using DevicePolicyEnums = IXVEVO.TouchpointAnalyticsClient.Commons.Enums.DevicePolicyEnums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public abstract class TACDevicePolicyHelper
    {
        private const string _techPulseVersionPolicyPath = "SOFTWARE\\Policies\\MellaDor\\HPTechPulse\\GPO\\TechPulseVersionPolicy";
        private const string _techPulseVersionPolicyKey = "IsVersionPolicy";
        public const String DefaultValue_Direct = "Direct";
        public const String DefaultUnauthorizedvalue = "Unauthorized";
        public const String DefaultValue_NA = "NA";
        public const String DefaultValue_None = "None";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(TACDevicePolicyHelper));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(TACDevicePolicyHelper));

        /// <summary>
        /// Protected and not readonly, so a derived type can point Save and Load at another file;
        /// both reach it through _fileInfo.
        /// </summary>
        protected string FilePath = System.IO.Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TACProxyOutput.json");


        private string PolicyName
        {
            get
            {
                return "TACDevicePolicyHelper";
            }
        }

        /// <summary>
        /// Each access builds and refreshes a new FileInfo, so Exists and FullName reflect the disk
        /// at that moment.
        /// </summary>
        private FileInfo _fileInfo
        {
            get
            {
                FileInfo file = new FileInfo(FilePath);
                file.Refresh();
                return file;
            }
        }

        public void Save()
        {
            try
            {
                // The cast throws InvalidCastException unless this instance is a TACDevicePolicy;
                // the catch below logs it and nothing is written.
                var data = (TACDevicePolicy)this;
                // Must run before CheckToSaveData and before the write. It fills PolicyStatus and
                // Operation, and the Load inside it reads the file while it still holds the
                // previous record, which this write then replaces.
                UpdateTAIOutput(ref data);
                if (data != null && CheckToSaveData(data))
                {
                    // Stamped only once the record is about to be written, so DateTime holds the
                    // save time.
                    data.DateTime = DateTime.Now;
                    string jsonPackage = JsonConvert.SerializeObject(data);
                    if (!string.IsNullOrEmpty(jsonPackage))
                    {
                        // Load reverses this by Base64-decoding before deserializing, so the two
                        // must change together.
                        string proxyOutput = CryptoUtils.Base64Encode(jsonPackage);
                        if (!string.IsNullOrEmpty(proxyOutput))
                        {
                            if (FileSystemUtils.WriteLine(_fileInfo, proxyOutput, false, false))
                            {
                                LOG.Info("Successfully save TAC-Policy Output data at path '" + _fileInfo?.FullName + "'");
                               
                            }
                            else
                            {
                                LOG.Debug("Unable to save TAC-Policy Output data at path '" + _fileInfo?.FullName + "'");
                            }
                        }
                    }
                    else
                    {
                        LOG.Warn("Unable to SerializeObject of TAC-Policy Output data");
                    }
                }
                else
                {
                    LOG.Warn("TAC-Policy Output can't be 'NULL/Empty'");
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error while Saving TAC-Policy Output.\nException : {0}", ex));
            }
        }

        /// <summary>
        /// Returns null when the file is missing, empty, undecodable or not deserializable, logging
        /// a warning for each case. An exception is logged, also written to the Windows event log
        /// as TACDevicePolicyFileFailure, and still yields null.
        /// </summary>
        public TACDevicePolicy Load()
        {
            TACDevicePolicy data = null;
            try
            {
                _fileInfo.Refresh();
                if (_fileInfo.Exists)
                {
                    string strData = FileSystemUtils.ReadLineWithPermission(_fileInfo);
                    if (!string.IsNullOrEmpty(strData))
                    {
                        string jsonPackage = CryptoUtils.Base64Decode(strData);
                        if (!string.IsNullOrEmpty(jsonPackage))
                        {
                            data = JsonConvert.DeserializeObject<TACDevicePolicy>(jsonPackage);
                            if (data == null)
                            {
                                LOG.Warn("Unable to Deserialize data from path '" + _fileInfo.FullName + "' of type '" + typeof(TACDevicePolicy).Name + "'");
                            }
                        }
                        else
                        {
                            LOG.Warn("Unable to Decode data from path '" + _fileInfo.FullName + "'");
                        }
                    }
                    else
                    {
                        LOG.Warn("Unable to Load data from path '" + _fileInfo.FullName + "'");
                    }
                }
                else
                {
                    LOG.Warn("File not present at path '" + _fileInfo.FullName + "'");
                }
            }
            catch (Exception e)
            {
                String message = "Unable to Load data from path " + _fileInfo.FullName + ".\nException : " + e.Message;
                LOG.Error(message);
                _logManager.LogWindowsEventError(message, WindowsEventCodes.TACDevicePolicyFileFailure);
            }
            return data;
        }

        /// <summary>
        /// Deduplicates, drops null and empty entries and joins the rest with separator. Example:
        /// ["a", "", "a", "b", null] with ";" gives "a;b". A null or empty list, or an exception,
        /// returns defaultValue, but a list holding only empty strings returns an empty string.
        /// </summary>
        private String ConvertListToString(List<string> data, String separator, String defaultValue)
        {
            String joined;
            try
            {
                if (data != null && data.Count > 0)
                {
                    data = data.Distinct().ToList();
                    // Remove drops only the first null, which is enough after Distinct; if it
                    // removed one, the remaining items are joined without the empty strings.
                    if (data.Remove(null))
                    {
                        joined = string.Join(separator, data.Where(item => !string.IsNullOrEmpty(item)));
                    }
                    else
                    {

                        // Gives the same result as the string.Join branch: the separator goes
                        // before each appended item except the first.
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

                        foreach (var item in data)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                if (!string.IsNullOrEmpty(Convert.ToString(stringBuilder)))
                                {
                                    stringBuilder.Append(separator);
                                }
                                stringBuilder.Append(item);
                            }
                        }
                        joined = Convert.ToString(stringBuilder);
                    }
                    return joined;
                }
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Keeps entries whose trimmed ProxyType exactly matches a non-empty entry of enabledType,
        /// concatenates their ListOfProxy lists in order and joins them through
        /// ConvertListToString. Example: {" Static ", [p1, p2]} and {"Dynamic", [p2]} with
        /// enabledType ["Static"] and ";" give "p1;p2". With ["Static", "Dynamic"] the duplicate p2
        /// is removed, giving the same result.
        /// </summary>
        public String GetPolicyValue(List<ProxyList> data, String separator, String defaultValue, String[] enabledType)
        {
            try
            {
                if (enabledType != null && enabledType.Length>0)
                {
                    enabledType = enabledType.Where(item => !String.IsNullOrEmpty(item)).ToArray();
                }
                if (data != null && data.Count > 0)
                {
                    // If enabledType is null, Contains throws here and the catch returns
                    // defaultValue. The same happens at AddRange when a kept entry has a null
                    // ListOfProxy.
                    data = data.Where(item => enabledType.Contains(item?.ProxyType?.Trim())).ToList();
                    List<String> resultList = new List<String>();
                    foreach (List<String> proxies in data.Select(item => item.ListOfProxy) ?? Enumerable.Empty<List<String>>())
                    {
                        resultList.AddRange(proxies);
                    }
                    return ConvertListToString(resultList, separator, defaultValue);

                }
            }
            catch
            {
            }
            return defaultValue;

        }

        /// <summary>
        /// Swaps valueUsed with the first element, modifying the caller's list, then joins through
        /// ConvertListToString. Example: [a, b, c] with valueUsed c becomes [c, b, a] and gives
        /// "c;b;a" for ";". If valueUsed is absent, IndexOf returns -1, indexing throws, and
        /// defaultValue is returned. A null or empty valueUsed joins the list in its current order.
        /// </summary>
        public String GetCurrentValue(List<string> data, string valueUsed, String separator, String defaultValue)
        {
            try
            {
                if (data != null && data.Count > 0)
                {
                    if (!string.IsNullOrEmpty(valueUsed))
                    {
                        int index = data.IndexOf(valueUsed);
                        string temporaryString = data[index];
                        data[index] = data[0];
                        data[0] = temporaryString;
                        return ConvertListToString(data, separator, defaultValue);
                    }

                    return ConvertListToString(data, separator, defaultValue);
                }
            }
            catch
            {
            }
            return defaultValue;

        }

        /// <summary>
        /// Save proceeds only for a non-null record whose Policy is neither None nor Version, and
        /// only when HadDirectWorked, HadProxyWorked or HadNothingWorked is set on the
        /// ProxyOutputDecision instance.
        /// </summary>
        private bool CheckToSaveData(TACDevicePolicy devicePolicy)
        {
            if (devicePolicy != null)
            {
                if (devicePolicy.Policy == DevicePolicyEnums.PolicyEnum.None || devicePolicy.Policy == DevicePolicyEnums.PolicyEnum.Version)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            ProxyOutputDecision proxyOpDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();
            if (proxyOpDecision.HadDirectWorked || proxyOpDecision.HadNothingWorked || proxyOpDecision.HadProxyWorked)
            {
                return true;
            }
            return false;
        }

        private void UpdateTAIOutput(ref TACDevicePolicy currentDevicePolicy)
        {
            if (currentDevicePolicy != null)
            {
                // Failure gives NA and any other ActionStatus gives Active. The status step in
                // UpdateBasedOnPolicyDecision leaves this outcome as it is, since it only sets NA
                // on Failure and Active on Success.
                currentDevicePolicy.PolicyStatus = currentDevicePolicy.ActionStatus == DevicePolicyEnums.ActionStatusEnum.Failure
                            ? DevicePolicyEnums.PolicyStatusEnum.NA
                            : DevicePolicyEnums.PolicyStatusEnum.Active;
                UpdateBasedOnPolicyDecision(ref currentDevicePolicy);
            }
        }

        /// <summary>
        /// Chooses currentResult.Operation, and in some cases Policy and ActionStatus, from the
        /// ProxyOutputDecision flags and the record saved by the previous Save. It also writes the
        /// IsPrev* flags onto the instance returned by GetProxyOpDecisionInstance, so later readers
        /// of that instance see the previous record's values.
        /// </summary>
        private void UpdateBasedOnPolicyDecision(ref TACDevicePolicy currentResult)
        {
            bool diff = false;
            ProxyOutputDecision proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();
            if (currentResult != null)
            {
                if (currentResult.ActionStatus == DevicePolicyEnums.ActionStatusEnum.Failure)
                {
                    currentResult.PolicyStatus = DevicePolicyEnums.PolicyStatusEnum.NA;
                }
                else
                {
                    if (currentResult.ActionStatus == DevicePolicyEnums.ActionStatusEnum.Success &&
                        !proxyOutputDecision.HadDirectWorked)
                        currentResult.PolicyStatus = DevicePolicyEnums.PolicyStatusEnum.Active;
                }
                // Load runs before Save writes, so this is the record from the previous run, or
                // null on the first run or when the file cannot be read.
                var prevPolicy = Load();

                if (prevPolicy != null)
                {
                    proxyOutputDecision.IsPrevOperationAdded = prevPolicy.Operation == DevicePolicyEnums.OperationEnum.Added;
                    proxyOutputDecision.IsPrevOperationMissing =
                        prevPolicy.Operation == DevicePolicyEnums.OperationEnum.Missing;
                    proxyOutputDecision.IsPrevOperationRemoved =
                        prevPolicy.Operation == DevicePolicyEnums.OperationEnum.Removed;
                    proxyOutputDecision.IsPrevOperationUpdated =
                        prevPolicy.Operation == DevicePolicyEnums.OperationEnum.Updated;
                    // Only ProxyDynamic and ProxyStatic count as a previous proxy; a record saved
                    // with Policy Proxy by the Added or Missing branches below does not. Example:
                    // after a save with Policy Proxy, a run with a configured proxy that worked
                    // takes the first branch and is Added again.
                    proxyOutputDecision.IsPrevProxyPresent = prevPolicy.Policy == DevicePolicyEnums.PolicyEnum.ProxyDynamic || prevPolicy.Policy == DevicePolicyEnums.PolicyEnum.ProxyStatic;
                    // Used only by the Updated branch: a worked proxy whose previous record was
                    // Added becomes Updated only when Equals reports that the two records differ.
                    diff = !Equals(prevPolicy, currentResult);
                    // Branches are tested in order and the first match wins. When none matches,
                    // Operation keeps the value it already had. An example is a configured proxy
                    // where only HadProxyWorked is set and the previous record held a proxy but
                    // was not Added.
                    if (proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadProxyWorked && !proxyOutputDecision.IsPrevProxyPresent)
                    {
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Added;
                    }
                    else if (proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadProxyWorked &&
                             proxyOutputDecision.IsPrevOperationAdded && diff)
                    {
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Updated;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadDirectWorked &&
                             proxyOutputDecision.IsPrevProxyPresent)
                    {
                        // The previous Policy is copied so the record names the proxy kind,
                        // ProxyDynamic or ProxyStatic, that is no longer present.
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Removed;
                        currentResult.Policy = prevPolicy.Policy;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && proxyOutputDecision.HadNothingWorked &&
                             proxyOutputDecision.IsPrevProxyPresent)
                    {
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Removed;
                        currentResult.Policy = prevPolicy.Policy;
                    }
                    else if ((proxyOutputDecision.IsCurrentProxyPresent && (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked)))
                    {
                        // Reached when a proxy is configured and direct or no connection worked
                        // but no earlier branch matched; Policy is set to the generic Proxy value.
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Added;
                        currentResult.Policy = DevicePolicyEnums.PolicyEnum.Proxy;
                    }
                    else if (!proxyOutputDecision.IsCurrentProxyPresent && (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked))
                    {
                        currentResult.Operation = DevicePolicyEnums.OperationEnum.Missing;
                        currentResult.Policy = DevicePolicyEnums.PolicyEnum.Proxy;
                        // PolicyStatus was already set above and is not recomputed after this
                        // change.
                        if(proxyOutputDecision.HadDirectWorked)
                          currentResult.ActionStatus = DevicePolicyEnums.ActionStatusEnum.Success;
                    }
                }
                else
                {
                    // First run with no saved record: a configured proxy is Added whatever the
                    // recorded outcome, as it was absent before.
                    if (proxyOutputDecision.IsCurrentProxyPresent)
                    {
                        if (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked || proxyOutputDecision.HadProxyWorked)
                        {
                            currentResult.Operation = DevicePolicyEnums.OperationEnum.Added;
                        }
                    }
                    // Unlike the matching branch above, Policy is left unchanged here, and the
                    // IsPrev* flags are not touched when there is no previous record.
                    if (!proxyOutputDecision.IsCurrentProxyPresent)
                    {
                        if (proxyOutputDecision.HadDirectWorked || proxyOutputDecision.HadNothingWorked)
                        {
                            currentResult.Operation = DevicePolicyEnums.OperationEnum.Missing;
                            if (proxyOutputDecision.HadDirectWorked)
                                currentResult.ActionStatus = DevicePolicyEnums.ActionStatusEnum.Success;
                        }
                    }
                }
            }
        }
    }
}
