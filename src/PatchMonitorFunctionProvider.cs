/*
 * Exposes the agent's patch, Windows Update, reboot, approval and maintenance-window state to the
 * patch-monitoring module. Most methods forward to framework singletons or to service control for
 * "wuauserv"; the only state the object keeps is the logger given at construction. A few methods
 * do their own work: the pending-reboot check combines the Windows Update flag with a
 * PendingReboot node in PatchConfig.xml in the agent config folder, the skip-probe check reads
 * ProbeCacheTimeoutInMins from the same file, registry access goes to HKEY_LOCAL_MACHINE, and the
 * installation-window check reads maintenance schedules stored as JSON. Failures reading the
 * config file or the registry are logged and turned into false or default values instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using Microsoft.Win32;
using Newtonsoft.Json;
using PatchManager;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.Reboot;

namespace dradaria.agent.module.PatchMonitoringModule
{
    internal class PatchMonitorFunctionProvider : IPatchMonitorFunctionProvider
    {
        /// <summary>
        /// Windows service name shared by the running, disabled, stop and restart methods, so all
        /// four act on the same service.
        /// </summary>
        private const string WuaService = "wuauserv";

        private readonly IAgentLog _logger;

        /// <summary>
        /// The logger is checked once here, so every later method can log without a null check.
        /// </summary>
        public PatchMonitorFunctionProvider(IAgentLog logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this._logger = logger;
        }

        public int GetPatchSuppressionTimeoutMinutes()
        {
            return ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes;
        }

        public UpdateResult GetUpdates()
        {
            return WindowsUpdate.Instance.Updates(WindowsUpdateClient.Microsoft, false);
        }

        public UpdateResult GetSerializedUpdates()
        {
            return WindowsUpdate.Instance.SerializedUpdates(WindowsUpdateClient.Microsoft);
        }

        /// <summary>
        /// Reports a reboot if either source asks for one. PatchConfig.xml is read only while patch
        /// management is enabled. For example, with Windows Update reporting false and the file
        /// holding PendingReboot "1", the result is true when patch management is on and false when
        /// it is off.
        /// </summary>
        public bool IsPendingReboot()
        {
            bool rebootAfterLastInstall = WindowsUpdate.Instance.IsRebootAfterLastInstall();
            bool isPendingRebootFromPatchConfig = false;
            if (PatchManager.PatchManager.Instance.IsPatchManagementEnabled)
            {
                isPendingRebootFromPatchConfig = IsPendingRebootFromPatchConfig();
            }

            var rebootPending = rebootAfterLastInstall || isPendingRebootFromPatchConfig;
            _logger.TraceFormat(
                "IsPendingReboot => Reboot[{0}] = WindowsUpdate Reboot[{1}] || InstallMngr(IsPendingReboot) Reboot[{2}]",
                rebootPending, rebootAfterLastInstall, isPendingRebootFromPatchConfig);
            return rebootPending;
        }

        /// <summary>
        /// The startup time is converted to UTC so callers compare it with other UTC timestamps.
        /// </summary>
        public DateTime GetLastRebootTimeUtc()
        {
            return Utility.GetSystemStartupTime(_logger).ToUniversalTime();
        }

        /// <summary>
        /// True only when ProbeCacheTimeoutInMins is exactly the string "0"; "00", " 0" or a
        /// missing node (null from GetConfigValue) all give false. GetConfigValue catches its own
        /// load and parse errors, so this catch handles failures outside it, such as building the
        /// config path.
        /// </summary>
        public bool IsSkipProbeRepoEnabled()
        {
            try
            {
                string patchConfigFile = Path.Combine(Utility.GetConfigFolder(), "PatchConfig.xml");

                var probeCacheTimeoutInMins =
                    GetConfigValue<string>(patchConfigFile, "//Profile/ProbeCacheTimeoutInMins");

                _logger.TraceFormat("IsSkipProbeRepoEnabled => ProbeCacheTimeoutInMins from Patch Config file :{0}",
                    probeCacheTimeoutInMins);

                return probeCacheTimeoutInMins == "0";
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("IsSkipProbeRepoEnabled => Failed to read value from the Patch Config file :{0}; assuming false.",
                    ex.Message);
                return false;
            }
        }

        public void TurnOffPatchSynFlags()
        {
            DiscoveryConfig.Instance.TurnoffPatchSynFlags();
        }

        public bool IsWuaServiceRunning()
        {
            return ServiceUtil.IsRunning(WuaService);
        }

        public bool IsWuaServiceDisabled()
        {
            return ServiceUtil.IsDisabled(WuaService);
        }

        public void StopWuaService()
        {
            // Stopping waits up to two minutes, the same timeout the restart below uses.
            ServiceUtil.StopService(WuaService, true, new TimeSpan(0, 2, 0));
        }

        public void RestartWuaService()
        {
            ServiceUtil.StartServiceForceSetting(WuaService, true, new TimeSpan(0, 2, 0), null, true);
        }

        public bool IsPatchManagementEnabled()
        {
            return PatchManager.PatchManager.Instance.IsPatchManagementEnabled;
        }

        public bool IsThirdPartyPatchManagementEnabled()
        {
            return PatchManager.PatchManager.Instance.IsThirdPartyPatchManagementEnabled;
        }

        public bool DoPostRebootScan()
        {
            return PostRebootScanMngr.Instance.DoRealPatchScan;
        }

        public Approvals GetApprovals()
        {
            return ApprovalsMngr.Instance.CurrentApprovals();
        }

        /// <summary>
        /// The method is looked up by name at run time. If ApprovalsMngr has no public method
        /// called GetApprovalDateTimes, an error is logged and an empty dictionary is returned.
        /// When it is found, it is invoked with no arguments and its result cast directly, so it
        /// must take no parameters and return Dictionary&lt;string, DateTime&gt;; a null result is
        /// passed through as null.
        /// </summary>
        public Dictionary<string, DateTime> GetApprovalDateTimes()
        {
            MethodInfo methodInfo = typeof(ApprovalsMngr).GetMethod("GetApprovalDateTimes");
            if (methodInfo != null)
            {
                object result = methodInfo.Invoke(ApprovalsMngr.Instance, null);
                return (Dictionary<string, DateTime>)result;
            }

            _logger.Error("PatchMonitorFunctionProvider => Could not find method GetApprovalDateTimes in framework");
            return new Dictionary<string, DateTime>();
        }

        public string GetSavedWuaError()
        {
            return DiscoveryConfig.Instance.WuaError;
        }

        public string GetSavedWuaErrorUpdateTime()
        {
            return DiscoveryConfig.Instance.WuaErrorUpdateTime;
        }

        public DateTime? GetNextInstallEvent()
        {
            return PatchManager.PatchManager.Instance.NextInstallEvent;
        }

        public DateTime? GetNextDetectionEvent()
        {
            return PatchManager.PatchManager.Instance.NextDetectionEvent;
        }

        public DateTime? GetNextDownloadEvent()
        {
            return PatchManager.PatchManager.Instance.GetNextDownloadEvent(_logger);
        }

        public DateTime? GetNextRebootEvent()
        {
            return PatchManager.PatchManager.Instance.GetNextRebootEvent(_logger);
        }

        public DateTime? GetNextAssetDetectionEvent()
        {
            return PatchManager.PatchManager.Instance.NextAssetDetectionEvent;
        }

        /// <summary>
        /// The base key is opened in the view that matches the OS bitness, so a 32-bit process on
        /// 64-bit Windows reads the 64-bit hive instead of being redirected to WOW6432Node. The
        /// subkey is opened read-only. The result is null when the subkey or the value is missing,
        /// or when the read throws.
        /// </summary>
        public object RegistryGetValue(string subKey, string name)
        {
            RegistryKey rg = null;
            RegistryKey key = null;
            
            try
            {
                rg = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                key = rg.OpenSubKey(subKey, false);
                if (key != null)
                {
                    return key.GetValue(name);
                }
            }
            catch (Exception)
            {
                _logger.ErrorFormat("RegistryGetValue => cannot read value {0}\\{1}", subKey, name);
            }
            finally
            {
                if (rg != null)
                {
                    rg.Close();
                    rg.Dispose();
                }

                if (key != null)
                {
                    key.Close();
                    key.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// The subkey is opened writable and created, along with any missing parent keys, when it
        /// does not exist. A string argument makes SetValue store a REG_SZ value. Any error, such
        /// as access being denied, is logged and swallowed, so the caller cannot tell whether the
        /// write happened.
        /// </summary>
        public void RegistrySetValue(string subKey, string name, string value)
        {
            RegistryKey rg = null;
            RegistryKey key = null;

            try
            {
                rg = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                key = rg.OpenSubKey(subKey, true);

                // doest not exist
                if (key == null)
                {
                    key = rg.CreateSubKey(subKey);
                }

                key.SetValue(name, value);
            }
            catch (Exception)
            {
                _logger.ErrorFormat("RegistrySetValue => cannot write value {0}\\{1}", subKey, name);
            }
            finally
            {
                if (rg != null)
                {
                    rg.Close();
                    rg.Dispose();
                }

                if (key != null)
                {
                    key.Close();
                    key.Dispose();
                }
            }
           
        }

        public bool IsInstallationInProgress()
        {
            return PatchManager.PatchManager.Instance.InstallingUpdates;
        }

        public bool IsDownloadInProgress()
        {
            return PatchManager.PatchManager.Instance.DownloadingUpdates;
        }

        public bool WillInstallPatchesImmediately()
        {
            return PatchManager.PatchManager.Instance.WillInstallPatchesImmediately();
        }

        public bool AgentCompletedInstalledMaintenanceWindow()
        {
            return MaintenanceWindowMngr.Instance.AgentCompletedInstalledMaintenanceWindow();
        }

        public bool GetPatchOnlyUseWsus()
        {
            return ApplianceConfig.Instance.PatchOnlyUseWSUS;
        }

        public string GetDownloadSource()
        {
            return PatchManager.PatchManager.Instance.DownloadSource;
        }

        public bool IsProbeCacheTimeoutEnabled()
        {
            return PatchManager.PatchManager.Instance.IsProbeCacheTimeoutEnabled;
        }

        /// <summary>
        /// A new WUAMngr is created on each call; nothing is cached between calls.
        /// </summary>
        public bool PatchPrerequisiteCanBeInstalled(PatchPrerequisite prerequisite)
        {
            var wuaMgr = new WUAMngr();
            return wuaMgr.CanBeInstalled(prerequisite);
        }

        public int PatchPrerequisiteNumberOfPreviousInstallationAttempts(PatchPrerequisite prerequisite)
        {
            var wuaMgr = new WUAMngr();
            int attempts;
            // The method's return value is ignored; only the out count reaches the caller.
            wuaMgr.CheckPreviousInstallationAttempts(prerequisite, out attempts);
            return attempts;
        }

        public DateTime? LastInstallationMaintenanceWindowTime()
        {
            return MaintenanceWindowMngr.Instance.LastInstallationMaintenanceWindowTime();
        }

        /// <summary>
        /// Returns true as soon as any stored schedule has a PatchManagement feature whose actions
        /// include InstallApprovedPatches or InstallStagedPatches. Both sides are compared as enum
        /// name strings, and Feature is matched with case-sensitive Equals. With no stored
        /// schedules the loop is empty and the result is false.
        /// </summary>
        public bool InstallationMaintenanceWindowExists()
        {
            IEnumerable<MaintenanceSchedule> schedules = GetMaintenanceSchedules();

            foreach (var schedule in schedules)
            {
                var patchFeatures = schedule.MaintenanceFeatures.Where(x => x.Feature.Equals(MaintenanceDataType.PatchManagement.ToString()));
                foreach (var f in patchFeatures)
                {
                    if (f.Actions.Contains(MaintenanceDataAction.InstallApprovedPatches.ToString()) ||
                        f.Actions.Contains(MaintenanceDataAction.InstallStagedPatches.ToString()))
                    {
                        _logger.DebugFormat("InstallationMaintenanceWindowExists => found installation window, ID: {0}", schedule.ScheduleID);
                        return true;
                    }
                }
            }

            return false;
        }

        public string FormatTimeString(DateTime date)
        {
            return DateFormatter.FormatTimeString(date);
        }

        public string FormatTimeString(string strDate)
        {
            return DateFormatter.FormatTimeString(strDate);
        }

        #region private methods
        private bool IsPendingRebootFromPatchConfig()
        {
            try
            {
                string patchConfigFile = Path.Combine(Utility.GetConfigFolder(), "PatchConfig.xml");
                var pendingReboot = GetConfigValue<string>(patchConfigFile, "//Profile/PendingReboot");

                _logger.TraceFormat("IsPendingRebootFromPatchConfig => Pending Reboot from Patch Config file :{0}",
                    pendingReboot);

                // The meaning is inverted compared with IsSkipProbeRepoEnabled: any value but "0"
                // reports a pending reboot. A missing node or file makes pendingReboot null, which,
                // like a failed read, is taken as false.
                return pendingReboot != null && pendingReboot != "0";
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("IsPendingRebootFromPatchConfig => Failed to read value from the Patch Config file :{0}; assuming false.",
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the whole file again on every call, so edits to PatchConfig.xml are seen at the
        /// next read. The leading "//" in the XPath searches the whole document, and only the first
        /// matching element is used. The result is default(T) (null for string) when the file
        /// cannot be loaded, the node is missing, or the text cannot be converted.
        /// </summary>
        private T GetConfigValue<T>(string configFile, string xpath)
        {
            System.Xml.Linq.XElement node;
            try
            {
                System.Xml.Linq.XDocument xdoc = System.Xml.Linq.XDocument.Load(configFile);
                node = xdoc.Root.XPathSelectElement(xpath);
                if (node == null)
                    return default(T);
              
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Couldn't parse config file {0}", configFile), ex);
                return default(T);
            }

            try
            {
                // Use the underlying item if T is a Nullable
                Type underlying = Nullable.GetUnderlyingType(typeof(T));
                if (underlying == null)
                {
                    // Convert.ChangeType uses the current culture, so a value such as "1.5"
                    // converted to double can read differently from one machine to another.
                    return (T)Convert.ChangeType(node.Value, typeof(T));
                }
                // For example, T = int? with node text "15" converts to int 15, which is then
                // boxed and cast to int?. Convert.ChangeType cannot target Nullable<int> directly.
                return (T)Convert.ChangeType(node.Value, underlying);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Couldn't parse value '{0}'", xpath), ex);
                return default(T);
            }
        }

        /// <summary>
        /// A null or empty stored string, JSON "null", or a document without Schedules all give an
        /// empty list, so callers can iterate without null checks. Malformed JSON makes
        /// DeserializeObject throw, and that exception is not caught here.
        /// </summary>
        private IEnumerable<MaintenanceSchedule> GetMaintenanceSchedules()
        {
            MaintenanceSchedules schedules = null;

            if (!string.IsNullOrEmpty(AgentMaintenanceSchedules.Instance.MaintenanceSchedules))
            {
                schedules = JsonConvert.DeserializeObject<MaintenanceSchedules>(AgentMaintenanceSchedules.Instance.MaintenanceSchedules);
            }

            if (schedules == null || schedules.Schedules == null)
            {
                schedules = new MaintenanceSchedules();
                schedules.Schedules = new List<MaintenanceSchedule>();
                
            }

            return schedules.Schedules;
        }
       

        #endregion
    }
}
