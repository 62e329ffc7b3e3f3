/*
 * Runs a patch monitoring task: it reads task parameters from the request and gets a Windows
 * Update scan result, either from a live scan or from a serialized earlier result. It then
 * flattens that result into key/value entries returned in one DTOResponse. Each update is paired
 * with its approval and gets day counts or flags for missing, not actioned, unsuccessful and
 * pending states. These are grouped by category into detail strings and reduced to per-priority
 * maximums. Summary entries add schedules, download sources, the update client version status and
 * a pending-reboot flag. If both scan attempts fail, an error-suppression start time on the task
 * parameters decides between a reduced response and an empty one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.framework.PatchManagement.Utilities;
using PatchErrorCode;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// Execute is the entry point: it sets _params for the current task before any other helper
    /// runs, and most private helpers read _params, so they assume Execute has already set it.
    /// </summary>
    public class PatchMonitorV2 : NBaseModule
    {
        /// <summary>
        /// Appended to exception-based error responses and to the formatted WUA error texts built
        /// in GetWuaErrorMessage.
        /// </summary>
        private const string KbLinkMessage = "Please see KBA #10018 in the N-central online documentation.";

        /// <summary>
        /// Used only in log messages here; the stop and restart calls themselves go through the
        /// function provider.
        /// </summary>
        private const string WuaService = "wuauserv";
        
        /// <summary>
        /// Status texts for the update client status entry. GetWindowsUpdateClientStatus returns
        /// one of them, some followed by the next window value, with any WUA error text appended.
        /// The "--" value also fills schedule entries when no time is known.
        /// </summary>
        private const string wucUpToDate = "Up to date";
        private const string wucPatchManagementDisabled = "Patch management is turned off";
        private const string wucUpdateRequiredNoWindow = "Update is required but no upcoming installation windows found";
        private const string wucLastAttemptFailedScheduled = "Last install attempt failed, scheduled for automatic update";
        private const string wucScheduledForUpdate = "Scheduled for automatic update";
        private const string wucUpdateFailed = "Update failed";
        private const string wucFunctionalUpdateAvailable = "Functional, update available";
        private const string wucUpdateAvailable = "Update available";
        private const string wucNewerVersionMayBeAvailable = "A newer version may be available";
        private const string wucEmptyData = "--";

        /// <summary>
        /// Compared with Metric.Approval values. Install and Uninstall both count as actionable
        /// approvals in the threshold calculations, and Declined removes a patch from monitoring
        /// when patch management is on.
        /// </summary>
        private const string InstallApprovalStatus = "Install";
        private const string UninstallApprovalStatus = "Uninstall";
        private const string DeclinedApprovalStatus = "Declined";
        
        /// <summary>
        /// Keys written as T_Cooked.ScanDetail. The category keys below are never sent bare: the
        /// detail helpers append DetailsV2Suffix, so the security missing list goes out as
        /// PATCH_MISSING_SECURITY_DETAILS_V2. ErrorCountKey is the only one here sent as it stands.
        /// </summary>
        public const string ErrorCountKey = "PATCH_WITHERROR_COUNT_V2";
        public const string MissingSecurityKey = "PATCH_MISSING_SECURITY";
        public const string MissingCriticalKey = "PATCH_MISSING_CRITICAL";
        public const string MissingSpKey = "PATCH_MISSING_SP";
        public const string MissingRollupKey = "PATCH_MISSING_ROLLUP";
        public const string MissingFeaturePackKey = "PATCH_MISSING_FEATURE_PACK";
        public const string MissingUpdateKey = "PATCH_MISSING_UPDATE";
        public const string MissingDriverKey = "PATCH_MISSING_DRIVER";
        public const string MissingDefinitionFileKey = "PATCH_MISSING_DEFINITION_FILE";
        public const string MissingToolsKey = "PATCH_MISSING_TOOLS";
        public const string MissingUnknownKey = "PATCH_MISSING_UNKNOWN";
        public const string MissingThirdPartyKey = "THIRDPARTY_MISSING";
        public const string MissingUpgradeKey = "PATCH_MISSING_UPGRADE";
        public const string NotApprovedSecurityKey = "PATCH_NOT_APPROVED_SECURITY";
        public const string NotApprovedCriticalKey = "PATCH_NOT_APPROVED_CRITICAL";
        public const string NotApprovedSpKey = "PATCH_NOT_APPROVED_SP";
        public const string NotApprovedRollupKey = "PATCH_NOT_APPROVED_ROLLUP";
        public const string NotApprovedFeaturePackKey = "PATCH_NOT_APPROVED_FEATURE_PACK";
        public const string NotApprovedUpdateKey = "PATCH_NOT_APPROVED_UPDATE";
        public const string NotApprovedDriverKey = "PATCH_NOT_APPROVED_DRIVER";
        public const string NotApprovedDefinitionFileKey = "PATCH_NOT_APPROVED_DEFINITION_FILE";
        public const string NotApprovedUnknownKey = "PATCH_NOT_APPROVED_UNKNOWN";
        public const string NotApprovedThirdPartyKey = "THIRDPARTY_NOT_APPROVED";
        public const string NotApprovedUpgradeKey = "PATCH_NOT_APPROVED_UPGRADE";
        public const string NotApprovedToolsKey = "PATCH_NOT_APPROVED_TOOLS";
        public const string UnsuccessfulInstallationSecurityKey = "PATCH_FAILED_INSTALL_SECURITY";
        public const string UnsuccessfulInstallationCriticalKey = "PATCH_FAILED_INSTALL_CRITICAL";
        public const string UnsuccessfulInstallationSpKey = "PATCH_FAILED_INSTALL_SP";
        public const string UnsuccessfulInstallationRollupKey = "PATCH_FAILED_INSTALL_ROLLUP";
        public const string UnsuccessfulInstallationFeaturePackKey = "PATCH_FAILED_INSTALL_FEATURE_PACK";
        public const string UnsuccessfulInstallationUpdateKey = "PATCH_FAILED_INSTALL_UPDATE";
        public const string UnsuccessfulInstallationDriverKey = "PATCH_FAILED_INSTALL_DRIVER";
        public const string UnsuccessfulInstallationDefinitionFileKey = "PATCH_FAILED_INSTALL_DEFINITION_FILE";
        public const string UnsuccessfulInstallationToolsKey = "PATCH_FAILED_INSTALL_TOOLS";
        public const string UnsuccessfulInstallationUnknownKey = "PATCH_FAILED_INSTALL_UNKNOWN";
        public const string UnsuccessfulInstallationThirdPartyKey = "PATCH_FAILED_INSTALL_THIRDPARTY";
        public const string UnsuccessfulInstallationUpgradeKey = "PATCH_FAILED_INSTALL_UPGRADE";
        public const string PendingInstallationSecurityKey = "PATCH_PENDING_INSTALL_SECURITY";
        public const string PendingInstallationCriticalKey = "PATCH_PENDING_INSTALL_CRITICAL";
        public const string PendingInstallationSpKey = "PATCH_PENDING_INSTALL_SP";
        public const string PendingInstallationRollupKey = "PATCH_PENDING_INSTALL_ROLLUP";
        public const string PendingInstallationFeaturePackKey = "PATCH_PENDING_INSTALL_FEATURE_PACK";
        public const string PendingInstallationUpdateKey = "PATCH_PENDING_INSTALL_UPDATE";
        public const string PendingInstallationDriverKey = "PATCH_PENDING_INSTALL_DRIVER";
        public const string PendingInstallationDefinitionFileKey = "PATCH_PENDING_INSTALL_DEFINITION_FILE";
        public const string PendingInstallationToolsKey = "PATCH_PENDING_INSTALL_TOOLS";
        public const string PendingInstallationUnknownKey = "PATCH_PENDING_INSTALL_UNKNOWN";
        public const string PendingInstallationThirdPartyKey = "PATCH_PENDING_INSTALL_THIRDPARTY";
        public const string PendingInstallationUpgradeKey = "PATCH_PENDING_INSTALL_UPGRADE";

        public const string DetailsV2Suffix = "_DETAILS_V2";
        /// <summary>
        /// Summary keys written by AddCookedSimple without a suffix. Values are plain strings,
        /// "1"/"0" for the reboot flag, and a signed number for the client threshold status.
        /// </summary>
        public const string RebootRequiredKey = "REBOOT_REQUIRED_V2";
        public const string DownloadSourceKey = "PATCH_DOWNLOAD_SOURCE_V2";
        public const string NextAndLastDetectionScheduleKey = "NEXT_AND_LAST_SCAN_SCHEDULE_V2";
        public const string NextAndLastInstallationScheduleKey = "NEXT_AND_LAST_INSTALLATION_SCHEDULE_V2";
        public const string NextAndLastDownloadScheduleKey = "NEXT_AND_LAST_DOWNLOAD_SCHEDULE_V2";
        public const string NextAndLastRebootScheduleKey = "NEXT_AND_LAST_REBOOT_SCHEDULE_V2";
        public const string WindowsUpdateClientInstalledVersionKey = "WINDOWS_UPDATE_CLIENT_INSTALLED_VERSION_V2";
        public const string WindowsUpdateClientManagedVersionKey = "WINDOWS_UPDATE_CLIENT_MANAGED_VERSION_V2";
        public const string WindowsUpdateClientLatestVersionKey = "WINDOWS_UPDATE_CLIENT_LATEST_VERSION_V2";
        public const string WindowsUpdateClientManagedKBKey = "WINDOWS_UPDATE_CLIENT_MANAGED_KB_V2";
        public const string WindowsUpdateClientLatestKBKey = "WINDOWS_UPDATE_CLIENT_LATEST_KB_V2";
        public const string WindowsUpdateClientStatusKey = "WINDOWS_UPDATE_CLIENT_STATUS_V2";
        public const string WindowsUpdateClientThresholdKey = "WINDOWS_UPDATE_CLIENT_THRESHOLD_STATUS_V2";

        /// <summary>
        /// Per-priority keys. The unsuccessful-installation ones carry "1" or "0". The other two
        /// kinds carry the largest day count found for that priority, or "0" when there is none.
        /// </summary>
        public const string HighPriorityPatchesNotActionedKey = "HIGH_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string HighPriorityPatchesUnsuccessfulInstallationKey = "HIGH_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string HighPriorityPatchesMissingWithoutWindowKey = "HIGH_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW";
        public const string MediumPriorityPatchesNotActionedKey = "MEDIUM_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string MediumPriorityPatchesUnsuccessfulInstallationKey = "MEDIUM_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string MediumPriorityPatchesMissingWithoutWindowKey = "MEDIUM_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW";
        public const string LowPriorityPatchesNotActionedKey = "LOW_PRIORITY_PATCHES_NOT_ACTIONED";
        public const string LowPriorityPatchesUnsuccessfulInstallationKey = "LOW_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION";
        public const string LowPriorityPatchesMissingWithoutWindowKey = "LOW_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW";

        /// <summary>
        /// Set once by the constructor; Execute and the helpers log through it.
        /// </summary>
        private readonly IAgentLog _logger;
        /// <summary>
        /// Replaced on every Execute. It also holds ErrorTime, the error-suppression start that the
        /// suppression helpers read and write.
        /// </summary>
        private PatchMonitorTaskParams _params;
        /// <summary>
        /// All service, registry, schedule and configuration queries go through this provider; the
        /// internal constructor accepts any implementation.
        /// </summary>
        private readonly IPatchMonitorFunctionProvider _functionProvider;
        private readonly IWindowsUpdateClientDetector _wuClientDetector;

        /// <summary>
        /// Parameterless constructor: it builds the concrete provider and detector around the
        /// inherited Logger.
        /// </summary>
        public PatchMonitorV2()
        {
            moduleName = "PatchMonitoringModule.dll";
            _logger = Logger;
            _functionProvider = new PatchMonitorFunctionProvider(_logger);
            _wuClientDetector = new WindowsUpdateClientDetector(_logger);
        }

        /// <summary>
        /// Takes the logger and both collaborators from the caller, and sets the same module name
        /// as the public constructor.
        /// </summary>
        internal PatchMonitorV2(IAgentLog logger, IPatchMonitorFunctionProvider functionProvider, IWindowsUpdateClientDetector wuClientDetector)
        {
            moduleName = "PatchMonitoringModule.dll";
            _logger = logger;
            _functionProvider = functionProvider;
            _wuClientDetector = wuClientDetector;
        }

        /// <summary>
        /// Runs one monitoring task. A failure to read parameters returns code 102, and anything
        /// thrown later returns code 201. The response comes from the first attempt unless that
        /// attempt returned null, in which case the second attempt runs.
        /// </summary>
        public override DTOResponse Execute(DTORequest request)
        {
            // Logs the patch management state before parameters are read; this query does not
            // depend on _params.
            _logger.TraceFormat("Execute => PatchManagementEnabled[{0}]", _functionProvider.IsPatchManagementEnabled());
            
            try
            {
                // This must succeed before any helper runs, because MisconfiguredRespose, the
                // suppression helpers, the priority lists and the threshold code all read _params.
                _params = new PatchMonitorTaskParams(_logger, request);
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Execute => Failed to retrieve task parameters. {0}", e);
                // _params is not (or not yet) this request's, so the id is taken from the request.
                return new DTOResponse(request.TaskID.ToString(CultureInfo.InvariantCulture), Utility.GetCurrentTimeString(),
                    "102 " + e.Message);
            }

            try
            {
                // Called on every run after parameters are read and before any scan or serialized
                // read.
                _functionProvider.TurnOffPatchSynFlags();
                
                // The second attempt runs only when the first returned null. The first attempt
                // returns null only for scan errors whose message carries one of the four markers
                // it checks.
                var response = GetPatchDataFirstAttempt() ?? GetPatchDataSecondAttempt();
                _logger.TraceFormat("Execute => {0}", response.dumpToString2());
                return response;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Execute => {0}", e);
                return MisconfiguredRespose("201 Failed. Exception:" + e.Message + KbLinkMessage);
            }

        }

        /// <summary>
        /// Returns a response, or null to request a retry. When the service is stopped, disabled
        /// and patch management is off, no restart is tried and an error response is returned.
        /// Otherwise one restart is tried, and a service that is still stopped also ends in an
        /// error response.
        /// </summary>
        private DTOResponse GetPatchDataFirstAttempt()
        {
            if (!_functionProvider.IsWuaServiceRunning())
            {
                if (_functionProvider.IsWuaServiceDisabled() &&
                   (!_functionProvider.IsPatchManagementEnabled()))
                {
                    _logger.Error("GetPatchDataFirstAttempt => Wua service isn't running");
                    return MisconfiguredRespose("201 Automatic Update service is not running.");
                }

                _logger.TraceFormat("GetPatchDataFirstAttempt => Restarting {0}...", WuaService);
                _functionProvider.RestartWuaService();
                if (_functionProvider.IsWuaServiceRunning())
                {
                    _logger.Trace("GetPatchDataFirstAttempt => Windows Update service Started Successfuly.");
                }
                else
                {
                    return MisconfiguredRespose("201 Automatic Update service is not running.");
                }
            }

            // Suppression is cleared only after both the scan and the response build have
            // succeeded.
            DTOResponse dto;
            try
            {
                UpdateResult patchData = GetPatchData();
                dto = FullPatchResponse(patchData);
                ClearErrorSuppression();
            }
            catch (Exception e)
            {
                // Messages containing HRESULT, SEARCH_TIMEOUT, NULL_RESULT or CONVERSION_ERROR are
                // treated as retryable. Any other exception text becomes a final 201 response, and
                // the second attempt is then skipped.
                if (e.Message.Contains("HRESULT") || e.Message.Contains("SEARCH_TIMEOUT") ||
                    e.Message.Contains("NULL_RESULT") || e.Message.Contains("CONVERSION_ERROR"))
                {
                    _logger.ErrorFormat("GetPatchDataFirstAttempt => Error: {0} - {1}", ErrorHandler.ExtractCOMException(e.Message), ErrorHandler.ErrorLookup(e));
                    dto = null; // suppress response for first attempt; proceed to second attempt
                }
                else
                {
                    _logger.ErrorFormat("GetPatchDataFirstAttempt => {0}", e);
                    dto = MisconfiguredRespose("201 " + e.Message + KbLinkMessage);
                }
            }
            return dto;
        }

        /// <summary>
        /// Retry path. Unless the service is disabled with patch management off, the service is
        /// stopped and restarted (failures are only logged), and the thread waits 10 seconds before
        /// scanning again. If the scan fails again, the suppression window decides the reply:
        /// outside it, a reduced response without per-patch data; inside it, an empty DTOResponse.
        /// </summary>
        private DTOResponse GetPatchDataSecondAttempt()
        {
            _logger.Warn("GetPatchDataSecondAttempt => Performing additional scan due to COM exceptions");
            
            if (_functionProvider.IsWuaServiceDisabled() &&
                (!_functionProvider.IsPatchManagementEnabled()))
            {
                _logger.Trace("GetPatchDataSecondAttempt => Windows Update service is disabled by user And PatchManagement is not enabled; will not attempt restart.");
            }
            else
            {
                _logger.TraceFormat("GetPatchDataSecondAttempt => Restarting {0}...", WuaService);
                try
                {
                    _functionProvider.StopWuaService();
                    // A stop is issued before the restart here, whereas the first attempt only
                    // calls the restart.
                    _functionProvider.RestartWuaService();
                }
                catch (Exception e)
                {
                    _logger.WarnFormat("GetPatchDataSecondAttempt => Could not restart {0}. {1}", WuaService, e);
                }

                // Blocks the calling thread for 10 seconds. It sits outside the try block, so the
                // wait happens even when the stop or restart threw.
                Thread.Sleep(10000);
            }
            
            DTOResponse dto;
            try
            {
                UpdateResult patchData = GetPatchData();
                dto = FullPatchResponse(patchData);
                ClearErrorSuppression();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("GetPatchDataSecondAttempt => Error: {0}", e);
                // A WuaScanException comes from a saved scan error, so suppression is anchored at
                // the time that error was recorded rather than at now. AddErrorSuppression keeps
                // an existing start, so this only takes effect when none is set yet.
                if (e is WuaScanException)
                {
                    AddErrorSuppression(ParseWuaErrorUpdateTime());
                }
                // Example: start 30 minutes ago with a 60-minute timeout means suppression is in
                // progress, so an empty response is sent. With a 20-minute timeout it is not in
                // progress; the next call keeps the existing start and the reduced response is
                // sent. With no start at all, the start becomes now and the reduced response is
                // sent.
                if (!IsErrorSuppressionInProgress())
                {
                    AddErrorSuppression(DateTime.Now);
                    dto = MinimumPatchResponse();
                }
                else
                {
                    dto = new DTOResponse();
                }
            }
            return dto;
        }

        /// <summary>
        /// Chooses the data source. DoRealPatchScan decides between a live scan and the serialized
        /// result. On the serialized path, a saved WUA error stops the read and is thrown as a
        /// WuaScanException instead. The updates are then sorted in place.
        /// </summary>
        private UpdateResult GetPatchData()
        {
            UpdateResult updateResult;

            if (DoRealPatchScan())
            {
                _logger.Trace("PatchData => Retrieving updates from wua scan...");
                updateResult = _functionProvider.GetUpdates();
            }
            else
            {
                // The second attempt recognises the resulting exception type and anchors
                // suppression at the saved error's time.
                string savedWuaError = _functionProvider.GetSavedWuaError();
                if(!string.IsNullOrEmpty(savedWuaError))
                {
                    throw new WuaScanException(savedWuaError);
                }

                _logger.Trace("PatchData => Retrieving updates from serialized file...");
                updateResult = _functionProvider.GetSerializedUpdates();
            }

            try
            {
                // Sorts oldest release first. The per-category detail strings keep this order,
                // because FillThresholdData and the later Where/ToList filters all preserve it. If
                // sorting throws, the failure is logged and the data is used in whatever order it
                // then has.
                Array.Sort(updateResult.Updates, (a, b) => DateTime.Compare(a.ReleaseDate, b.ReleaseDate));
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("PatchData => Sorting failed, Continue with unsorted data. Exception:{0}", e);
            }
            return updateResult;
        }

        /// <summary>
        /// A live scan is done when patch management is off or a post-reboot scan is due; otherwise
        /// the serialized result is read. When patch management is off, the post-reboot check is
        /// not called at all. Any exception from these checks selects the serialized result.
        /// </summary>
        private bool DoRealPatchScan()
        {
            try
            {
                return
                    !_functionProvider.IsPatchManagementEnabled() ||
                    _functionProvider.DoPostRebootScan();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Suppression lasts from ErrorTime for the provider's timeout in minutes. Example: start
        /// 10:00, timeout 60: at 10:45, 45 &lt; 60 gives true; at 11:00, 60 &lt; 60 gives false.
        /// With no start it returns false. ReadWuaErrorWithSuppression also uses this check.
        /// </summary>
        private bool IsErrorSuppressionInProgress()
        {
            if (!_params.ErrorTime.HasValue)
            {
                return false;
            }

            var start = _params.ErrorTime.Value;
            var difference = DateTime.Now - start;
            var timeoutMinutes = _functionProvider.GetPatchSuppressionTimeoutMinutes();
            var isInProgress = difference.TotalMinutes < timeoutMinutes;
            _logger.TraceFormat("IsErrorSuppressionInProgress => Suppression: [{0}] (comparing time difference [{1:F2}] mins with suppresion time [{2}] mins.)", isInProgress, difference.TotalMinutes, timeoutMinutes);
            return isInProgress;
        }

        /// <summary>
        /// Sets the start only if none exists, so the earliest start seen during the run is kept.
        /// </summary>
        private void AddErrorSuppression(DateTime date)
        {
            if(!_params.ErrorTime.HasValue)
            {
                _params.ErrorTime = date;
                _logger.WarnFormat("AddErrorSuppression => Starting suppression. Time: {0}", _params.ErrorTime.Value.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
            }
        }

        /// <summary>
        /// Ends suppression after a successful scan and response, so the next failure starts a
        /// fresh window.
        /// </summary>
        private void ClearErrorSuppression()
        {
            if(_params.ErrorTime.HasValue)
            {
                _logger.Trace("ClearErrorSuppression => removing error suppression timeout");
                _params.ErrorTime = null;
            }
        }

        /// <summary>
        /// Parses with DateTime.Parse in the current culture. A missing or unparsable value falls
        /// back to now, so the window then starts at the current time.
        /// </summary>
        private DateTime ParseWuaErrorUpdateTime()
        {
            try
            {
                return DateTime.Parse(_functionProvider.GetSavedWuaErrorUpdateTime());
            }
            catch (Exception e)
            {
                _logger.Warn("Error in reading 'WuaErrorUpdateTime' from DiscoveryConfig", e);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Builds an error response from the task id, the current time and the message. It reads
        /// _params, so it is only reached after parameters were read.
        /// </summary>
        private DTOResponse MisconfiguredRespose(string errorMessage)
        {
            return new DTOResponse(_params.TaskId.ToString(CultureInfo.InvariantCulture), Utility.GetCurrentTimeString(),
                errorMessage);
        }

        /// <summary>
        /// Reduced response used after a failed retry outside suppression. It holds the summary,
        /// update client status and reboot entries, with no per-patch lists and no priority
        /// thresholds.
        /// </summary>
        private DTOResponse MinimumPatchResponse()
        {
            var list = new List<T_Cooked>();
            list.AddRange(FillSummaryResponseData());
            list.AddRange(FillWuaStatusResponseData());
            list.AddRange(FillRebootResponseData());

            // Every built response waits 3 seconds before returning; if the wait fails, the
            // failure is only logged.
            DoDelay();

            var cooked = new T_Data{ TaskID = _params.TaskId, LocalScanTime = Utility.GetCurrentTimeString(), Cooked = list.ToArray() };
            return new DTOResponse(new [] {cooked});
        }

        /// <summary>
        /// Builds all entries from one threshold pass. ToList materialises the items once, and the
        /// four fill methods below then share the same objects.
        /// </summary>
        private DTOResponse FullPatchResponse(UpdateResult updateResult)
        {
            var updateInfos = FillThresholdData(updateResult).ToList();

            // Entry order: per-patch details, summary, client status, reboot, then the
            // unsuccessful, missing-without-window and not-actioned priority groups.
            var list = new List<T_Cooked>();
            list.AddRange(FillPatchResponseData(updateInfos));
            list.AddRange(FillSummaryResponseData());
            list.AddRange(FillWuaStatusResponseData());
            list.AddRange(FillRebootResponseData());

            list.AddRange(FillUnsuccessfulInstallationThresholdData(updateInfos));
            list.AddRange(FillMissingWithoutWindowThresholdData(updateInfos));
            list.AddRange(FillNotActionedThresholdData(updateInfos));

            DoDelay();

            T_Data tData = new T_Data { TaskID = _params.TaskId, LocalScanTime = Utility.GetCurrentTimeString(), Cooked = list.ToArray() };
            return new DTOResponse(new [] { tData });
        }

        private void DoDelay()
        {
            try
            {
                Thread.Sleep(TimeSpan.FromSeconds(3));
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Adding artificial delay failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Five summary entries. Four are "Next: … | Last: …" schedule strings; the download source
        /// entry uses its own format.
        /// </summary>
        private IEnumerable<T_Cooked> FillSummaryResponseData()
        {
            var list = new List<T_Cooked>();

            AddCookedSimple(list, DownloadSourceKey, BuildDownloadSourceString());
            AddCookedSimple(list, NextAndLastDetectionScheduleKey, BuildNextAndLastDetectionScheduleString());
            AddCookedSimple(list, NextAndLastInstallationScheduleKey, BuildNextAndLastInstallationScheduleString());
            AddCookedSimple(list, NextAndLastDownloadScheduleKey, BuildNextAndLastDownloadScheduleString());
            AddCookedSimple(list, NextAndLastRebootScheduleKey, BuildNextAndLastRebootScheduleString());

            return list;
        }

        /// <summary>
        /// Reads the installed, latest and managed client versions from the detector and adds seven
        /// entries. The status text and the threshold are computed separately; the threshold
        /// re-reads the up-to-date state from the detector rather than reusing these versions.
        /// </summary>
        private IEnumerable<T_Cooked> FillWuaStatusResponseData()
        {
            // fetch version info
            var installedMetadata = _wuClientDetector.GetInstalledWUCVersion();
            var latestMetadata = _wuClientDetector.GetLatestWUCMetadataFromSIS();
            var managedMetadata = _wuClientDetector.GetManagedWUCMetadataFromSIS();
            // The latest KB gets a "KB" prefix only when present, e.g. "123" becomes "KB123", and
            // an empty value stays empty. The managed KBNumber is sent unchanged.
            var latestKB = string.IsNullOrEmpty(latestMetadata.KB) ? string.Empty : "KB" + latestMetadata.KB;

            var list = new List<T_Cooked>();

            // update info
            AddCookedSimple(list, WindowsUpdateClientInstalledVersionKey, installedMetadata.Version);
            AddCookedSimple(list, WindowsUpdateClientManagedVersionKey, managedMetadata.Version);
            AddCookedSimple(list, WindowsUpdateClientLatestVersionKey, latestMetadata.Version);
            AddCookedSimple(list, WindowsUpdateClientManagedKBKey, managedMetadata.KBNumber);
            AddCookedSimple(list, WindowsUpdateClientLatestKBKey, latestKB);
            AddCookedSimple(list, WindowsUpdateClientStatusKey, GetWindowsUpdateClientStatus(installedMetadata, managedMetadata, latestMetadata));
            AddCookedSimple(list, WindowsUpdateClientThresholdKey, GetWindowsUpdateClientStatusThreshold());

            return list;
        }

        /// <summary>
        /// The pending-reboot flag is sent as "1" or "0".
        /// </summary>
        private IEnumerable<T_Cooked> FillRebootResponseData()
        {
            var list = new List<T_Cooked>();

            bool pendingReboot = _functionProvider.IsPendingReboot();
            AddCookedSimple(list, RebootRequiredKey, pendingReboot);

            return list;
        }

        /// <summary>
        /// Produces the failure count and four families of per-category detail entries. Each source
        /// list keeps only the updates for which FillThresholdData set the matching value. The
        /// unsuccessful list also requires that value to be true.
        /// </summary>
        private IEnumerable<T_Cooked> FillPatchResponseData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            // legacy data
            int errorCountInt = updateInfos.Count(x =>
                x.UpdateInfo.Status == UpdateStatus.Failed
                && IsMonitored(x));
            var readySource = updateInfos.Where(x => x.DaysBeforeMissingThresholdData.HasValue).ToList();
            var notApprovedSource = updateInfos.Where(x => x.DaysNotBeenActionedThresholdData.HasValue).ToList();
            var unsuccesfulSource = updateInfos.Where(x => x.UnsuccessfulIstallationThresholdData.HasValue && x.UnsuccessfulIstallationThresholdData.Value).ToList();
            var pendingSource = updateInfos.Where(x => x.DaysPendingInstallationThresholdData.HasValue).ToList();

            // new data keys
            var list = new List<T_Cooked>();

            AddCookedSimple(list, ErrorCountKey, errorCountInt);

            // One entry per category is always added, even when the selection is empty. A
            // third-party update appears both under its category key and under
            // MissingThirdPartyKey. The exceptions are DefinitionFile and Unknown, which exclude
            // third-party items in this group.
            AddCookedDetailsForMissingPatches(list, MissingSecurityKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Security)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingCriticalKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Critical)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingSpKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePack)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingUpdateKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Update)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingRollupKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Rollup)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingFeaturePackKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePack)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingDriverKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Driver)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingDefinitionFileKey, readySource.Where(x => (!x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.DefinitionFile))).ToList());
            AddCookedDetailsForMissingPatches(list, MissingToolsKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingUnknownKey, readySource.Where(x => (!x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.Unknown))).ToList());
            AddCookedDetailsForMissingPatches(list, MissingUpgradeKey, readySource.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrade)).ToList());
            AddCookedDetailsForMissingPatches(list, MissingThirdPartyKey, readySource.Where(x => x.UpdateInfo.IsThirdParty).ToList());
            
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedSecurityKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Security)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedCriticalKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Critical)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedSpKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePack)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedUpdateKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Update)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedRollupKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Rollup)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedFeaturePackKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePack)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedDriverKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Driver)).ToList());
            // Unlike the missing group, DefinitionFile here does not exclude third-party items;
            // only Unknown does.
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedDefinitionFileKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionFile)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedUnknownKey, notApprovedSource.Where(x => (!x.UpdateInfo.IsThirdParty && x.UpdateInfo.Category.Equals(Category.Unknown))).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedUpgradeKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrade)).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedThirdPartyKey, notApprovedSource.Where(x => x.UpdateInfo.IsThirdParty).ToList());
            AddCookedDetailsForNotApprovedPatches(list, NotApprovedToolsKey, notApprovedSource.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            // In the unsuccessful and pending groups, third-party items are picked by
            // Category.ThirdParty rather than by the IsThirdParty flag, and no category excludes
            // third-party items.
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationSecurityKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Security)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationCriticalKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Critical)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationSpKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePack)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationUpdateKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Update)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationRollupKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Rollup)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationFeaturePackKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePack)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationDriverKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Driver)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationDefinitionFileKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionFile)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationUnknownKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationUpgradeKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrade)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationThirdPartyKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.ThirdParty)).ToList());
            AddCookedDetailsForUnsuccessfulInstallation(list, UnsuccessfulInstallationToolsKey, unsuccesfulSource.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            AddCookedDataForPendingInstallation(list, PendingInstallationSecurityKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Security)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationCriticalKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Critical)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationSpKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.ServicePack)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationUpdateKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Update)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationRollupKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Rollup)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationFeaturePackKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.FeaturePack)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationDriverKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Driver)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationDefinitionFileKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.DefinitionFile)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationUnknownKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Unknown)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationUpgradeKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Upgrade)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationThirdPartyKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.ThirdParty)).ToList());
            AddCookedDataForPendingInstallation(list, PendingInstallationToolsKey, pendingSource.Where(x => x.UpdateInfo.Category.Equals(Category.Tools)).ToList());

            return list;
        }

        /// <summary>
        /// Reports, per priority, whether any update has an unsuccessful installation. HasValue is
        /// enough, because FillUnsuccessfulInstallation only ever sets true. With patch management
        /// off, all three values stay "0".
        /// </summary>
        private IEnumerable<T_Cooked> FillUnsuccessfulInstallationThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyInfo = new UpdateInfo();
            var list = new List<T_Cooked>();

            var highPriorityResult = false;
            var mediumPriorityResult = false;
            var lowPriorityResult = false;

            if (_functionProvider.IsPatchManagementEnabled())
            {
                foreach (var updateInfoWithThreshold in updateInfos)
                {
                    if (!updateInfoWithThreshold.UnsuccessfulIstallationThresholdData.HasValue)
                    {
                        continue;
                    }

                    var updateInfo = updateInfoWithThreshold.UpdateInfo;
                    // Entries equal, by UpdateInfo.Equals, to a newly constructed UpdateInfo are
                    // skipped.
                    if (updateInfo.Equals(emptyInfo))
                    {
                        _logger.Debug("FillUnsuccessfulInstallationThresholdData => skipping empty updateInfo");
                        continue;
                    }

                    // A category listed under several priorities counts only for the first match,
                    // checked high, then medium, then low. A category in none of the lists is
                    // ignored.
                    if (_params.PriorityHigh.Contains(updateInfo.Category))
                    {
                        if (!highPriorityResult)
                        {
                            _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => high priority set by {0}", updateInfo.UpdateId);
                        }
                        highPriorityResult = true;
                    }
                    else if (_params.PriorityMedium.Contains(updateInfo.Category))
                    {
                        if (!mediumPriorityResult)
                        {
                            _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => medium priority set by {0}", updateInfo.UpdateId);
                        }
                        mediumPriorityResult = true;
                    }
                    else if (_params.PriorityLow.Contains(updateInfo.Category))
                    {
                        if (!lowPriorityResult)
                        {
                            _logger.DebugFormat("FillUnsuccessfulInstallationThresholdData => low priority set by {0}", updateInfo.UpdateId);
                        }
                        lowPriorityResult = true;
                    }

                    if (highPriorityResult && mediumPriorityResult && lowPriorityResult)
                    {
                        break; // these can only be set to 1, no need to check the rest
                    }
                }
            }
            else
            {
                _logger.Debug("FillUnsuccessfulInstallationThresholdData => not monitored");
            }

            AddCookedSimple(list, HighPriorityPatchesUnsuccessfulInstallationKey, highPriorityResult);
            AddCookedSimple(list, MediumPriorityPatchesUnsuccessfulInstallationKey, mediumPriorityResult);
            AddCookedSimple(list, LowPriorityPatchesUnsuccessfulInstallationKey, lowPriorityResult);

            return list;
        }

        /// <summary>
        /// Takes, per priority, the largest DaysBeforeMissing value. Example: high-priority values
        /// 3, 12 and 7 give 12. Results start at 0, so only positive counts replace them, and
        /// negative counts report 0. There is no patch management gate here, because
        /// FillDaysBeforeMissing fills values in both modes.
        /// </summary>
        private IEnumerable<T_Cooked> FillMissingWithoutWindowThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyInfo = new UpdateInfo();
            var list = new List<T_Cooked>();

            var highPriorityResult = 0;
            var mediumPriorityResult = 0;
            var lowPriorityResult = 0;

            foreach (var updateInfoWithThreshold in updateInfos)
            {
                if (!updateInfoWithThreshold.DaysBeforeMissingThresholdData.HasValue)
                {
                    continue;
                }

                var updateInfo = updateInfoWithThreshold.UpdateInfo;
                if (updateInfo.Equals(emptyInfo))
                {
                    _logger.Debug("FillMissingWithoutWindowThresholdData => skipping empty updateInfo");
                    continue;                    
                }

                var days = updateInfoWithThreshold.DaysBeforeMissingThresholdData.Value;

                // Used only in the debug log. With patch management on, DaysBeforeMissing is set
                // only when an approval exists, so Approval is present in that mode.
                var approvalLocalDateTime = _functionProvider.IsPatchManagementEnabled() ?
                    updateInfoWithThreshold.Approval.DateTime : updateInfoWithThreshold.UpdateInfo.ReleaseDate;

                if (_params.PriorityHigh.Contains(updateInfo.Category))
                {
                    if (highPriorityResult < days)
                    {
                        _logger.Debug($"FillMissingWithoutWindowThresholdData => highPriorityResult [{highPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {approvalLocalDateTime}");
                        highPriorityResult = days;
                    }
                }
                else if (_params.PriorityMedium.Contains(updateInfo.Category))
                {
                    if (mediumPriorityResult < days)
                    {
                        _logger.Debug($"FillMissingWithoutWindowThresholdData => mediumPriorityResult [{mediumPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {approvalLocalDateTime}");
                        mediumPriorityResult = days;
                    }
                }
                else if (_params.PriorityLow.Contains(updateInfo.Category))
                {
                    if (lowPriorityResult < days)
                    {
                        _logger.Debug($"FillMissingWithoutWindowThresholdData => lowPriorityResult [{lowPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {approvalLocalDateTime}");
                        lowPriorityResult = days;
                    }
                }
            }

            AddCookedSimple(list, HighPriorityPatchesMissingWithoutWindowKey, highPriorityResult);
            AddCookedSimple(list, MediumPriorityPatchesMissingWithoutWindowKey, mediumPriorityResult);
            AddCookedSimple(list, LowPriorityPatchesMissingWithoutWindowKey, lowPriorityResult);

            return list;
        }

        /// <summary>
        /// Same maximum-per-priority reduction as the missing-without-window data, applied to
        /// DaysNotBeenActioned. It runs only with patch management on; otherwise all three values
        /// are "0".
        /// </summary>
        private IEnumerable<T_Cooked> FillNotActionedThresholdData(IEnumerable<UpdateInfoWithThresholdData> updateInfos)
        {
            var emptyInfo = new UpdateInfo();
            var list = new List<T_Cooked>();

            var highPriorityResult = 0;
            var mediumPriorityResult = 0;
            var lowPriorityResult = 0;

            if (_functionProvider.IsPatchManagementEnabled())
            {
                foreach (var updateInfoWithThreshold in updateInfos)
                {
                    if (!updateInfoWithThreshold.DaysNotBeenActionedThresholdData.HasValue)
                    {
                        continue;
                    }

                    var updateInfo = updateInfoWithThreshold.UpdateInfo;
                    if (updateInfo.Equals(emptyInfo))
                    {
                        _logger.Debug("FillNotActionedThresholdData => skipping empty updateInfo");
                        continue;
                    }

                    // Example: a medium-priority update released 40 whole days ago with no
                    // approval raises the medium result to 40, unless a larger value is already
                    // held.
                    var days = updateInfoWithThreshold.DaysNotBeenActionedThresholdData.Value;

                    if (_params.PriorityHigh.Contains(updateInfo.Category))
                    {
                        if (highPriorityResult < days)
                        {
                            _logger.Debug($"FillNotActionedThresholdData => highPriorityResult [{highPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}");
                            highPriorityResult = days;
                        }
                    }
                    else if (_params.PriorityMedium.Contains(updateInfo.Category))
                    {
                        if (mediumPriorityResult < days)
                        {
                            _logger.Debug($"FillNotActionedThresholdData => mediumPriorityResult [{mediumPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}");
                            mediumPriorityResult = days;
                        }
                    }
                    else if (_params.PriorityLow.Contains(updateInfo.Category))
                    {
                        if (lowPriorityResult < days)
                        {
                            _logger.Debug($"FillNotActionedThresholdData => lowPriorityResult [{lowPriorityResult}/{days}]: {updateInfo.Title}, {updateInfo.UpdateId}, {updateInfo.ReleaseDateUtcString}");
                            lowPriorityResult = days;
                        }
                    }
                }
            }
            else
            {
                _logger.Debug("FillNotActionedThresholdData => not monitored");
            }

            AddCookedSimple(list, HighPriorityPatchesNotActionedKey, highPriorityResult);
            AddCookedSimple(list, MediumPriorityPatchesNotActionedKey, mediumPriorityResult);
            AddCookedSimple(list, LowPriorityPatchesNotActionedKey, lowPriorityResult);

            return list;
        }

        /// <summary>
        /// Invariant culture keeps the number free of locale formatting, e.g. -1 stays "-1".
        /// </summary>
        private void AddCookedSimple(List<T_Cooked> list, string key, int value)
        {
            list.Add(new T_Cooked { ScanDetail = key, CookedData = value.ToString(CultureInfo.InvariantCulture) });
        }

        private void AddCookedSimple(List<T_Cooked> list, string key, string value)
        {
            list.Add(new T_Cooked { ScanDetail = key, CookedData = value });
        }

        /// <summary>
        /// Booleans go out as "1" or "0", never as "True"/"False".
        /// </summary>
        private void AddCookedSimple(List<T_Cooked> list, string key, bool value)
        {
            list.Add(new T_Cooked { ScanDetail = key, CookedData = value ? "1" : "0" });
        }

        /// <summary>
        /// Detail entry: the key plus DetailsV2Suffix, with a value merged from one formatted
        /// string per update. The threshold text is the nullable value's ToString, e.g. 5 gives
        /// "5"; the selections hold only items where it has a value.
        /// </summary>
        private void AddCookedDetailsForMissingPatches(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
            {
                ScanDetail = key + DetailsV2Suffix,
                CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.DaysBeforeMissingThresholdData.ToString())).ToArray())
            });
        }

        private void AddCookedDetailsForNotApprovedPatches(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
            {
                ScanDetail = key + DetailsV2Suffix,
                CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.DaysNotBeenActionedThresholdData.ToString())).ToArray())
            });
        }

        /// <summary>
        /// Here the threshold is the bool flag, so each item shows "True" in its threshold field.
        /// </summary>
        private void AddCookedDetailsForUnsuccessfulInstallation(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
            {
                ScanDetail = key + DetailsV2Suffix,
                CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.UnsuccessfulIstallationThresholdData.ToString())).ToArray())
            });
        }

        private void AddCookedDataForPendingInstallation(List<T_Cooked> list, string key, IList<UpdateInfoWithThresholdData> selected)
        {
            list.Add(new T_Cooked
            {
                ScanDetail = key + DetailsV2Suffix,
                CookedData = StringUtilities.MergeStrings(selected.Select(x => BuildStringWithThreshold(x.UpdateInfo, x.DaysPendingInstallationThresholdData.ToString())).ToArray())
            });
        }

        /// <summary>
        /// Joins id, title, threshold and status text with "&lt;*&gt;". Example: id a, title b,
        /// threshold 5, status c gives "a&lt;*&gt;b&lt;*&gt;5&lt;*&gt;c". A "&lt;*&gt;" inside the
        /// title is not escaped.
        /// </summary>
        private string BuildStringWithThreshold(UpdateInfo updateInfo, string threshold)
        {
            return string.Format("{0}<*>{1}<*>{2}<*>{3}", updateInfo.UpdateId, updateInfo.Title, threshold, updateInfo.StatusString);
        }

        /// <summary>
        /// True only for updates whose SearchSource is Local; FillDaysNotBeenActioned counts only
        /// those updates.
        /// </summary>
        private bool IsReportedToNcentral(UpdateInfo update)
        {
            return update.SearchSource == SearchSource.Local;
        }

        /// <summary>
        /// Filter applied before any threshold is filled. Checks run in order and the first failing
        /// one wins. In both modes it drops hidden updates, third-party updates while third-party
        /// management is off, non-third-party updates whose CategoryString is not in the task's
        /// TypeList, and fully blank entries.
        /// </summary>
        private bool IsMonitored(UpdateInfoWithThresholdData updateInfo)
        {
            var update = updateInfo.UpdateInfo;
            var approval = updateInfo.Approval;

            // hidden patches are ignored
            if (update.Status == UpdateStatus.IsHidden)
            {
                return false;
            }

            // third party patch management switched off and this is third party patch
            if (update.IsThirdParty && !_functionProvider.IsThirdPartyPatchManagementEnabled())
            {
                return false;
            }

            // is patch category not on list
            if (!_params.TypeList.Contains(update.CategoryString) && !update.IsThirdParty)
            {
                return false;
            }

            // is id and title and status empty
            if (string.IsNullOrEmpty(update.UpdateId) && string.IsNullOrEmpty(update.Title) && string.IsNullOrEmpty(update.StatusString))
            {
                _logger.DebugFormat("IsMonitored => Dropping empty UpdateInfo.");
                return false;
            }

            // From here on, the checks apply only with patch management on: Failed updates,
            // certain Uninstall cases and Declined approvals are dropped.
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (update.Status == UpdateStatus.Failed)
                {
                    return false;
                }

                // Dropped when an Uninstall approval meets an update that is NotApproved,
                // Superseded or not installed.
                if ((update.Status == UpdateStatus.NotApproved || update.Status == UpdateStatus.Superseded || !update.IsInstalled)
                    && (approval != null && approval.Approval == UninstallApprovalStatus))
                {
                    _logger.DebugFormat("IsMonitored => Skipping uninstalled patch [{0}] status [{1}]", update.Title, update.Status);
                    return false;
                }

                if (approval != null && approval.Approval == DeclinedApprovalStatus)
                {
                    _logger.DebugFormat("IsMonitored => Skipping declined patch [{0}]", update.Title);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pairs each update with its approval and fills threshold values for monitored updates
        /// only. Unmonitored updates are still returned with no values set, so the source filters
        /// in FillPatchResponseData pass over them.
        /// </summary>
        private IEnumerable<UpdateInfoWithThresholdData> FillThresholdData(UpdateResult updateResult)
        {
            var resultUpdateInfo = new List<UpdateInfoWithThresholdData>();

            var approvals = _functionProvider.GetApprovals();
            // A null approvals object is treated as an empty list, so every update then has a null
            // Approval.
            var approvalList = approvals == null ? new List<Metric>() : approvals.ApprovalsList;

            // Per-update approval times keyed by update id. When an entry exists, it overrides the
            // approval's own DateTime.
            var pm2ApprovalTimes = _functionProvider.GetApprovalDateTimes();

            // One timestamp for the whole pass, so every day count is measured against the same
            // instant.
            DateTime timestamp = DateTime.Now;

            var lastInstallationWindowLocalTime = _functionProvider.LastInstallationMaintenanceWindowTime();
            if (lastInstallationWindowLocalTime.HasValue)
            {
                // Converted so it can be compared with the local approval times below. ToLocalTime
                // leaves a Local-kind value unchanged and treats an Unspecified one as UTC.
                lastInstallationWindowLocalTime = lastInstallationWindowLocalTime.Value.ToLocalTime(); 
                _logger.DebugFormat("FillThresholdData => lastInstallationWindowTime={0}", lastInstallationWindowLocalTime);
            }

            foreach (var updateInfo in updateResult.Updates)
            {
                var updateInfoWithThresholdData = new UpdateInfoWithThresholdData();
                updateInfoWithThresholdData.UpdateInfo = updateInfo;

                // If several approvals share the id, LastOrDefault picks the last one in the list.
                var approval = approvalList.LastOrDefault(x => x.Guid == updateInfo.UpdateId);
                updateInfoWithThresholdData.Approval = approval;

                // Without an approval or an entry in the approval times, the current UTC time is
                // used.
                DateTime approvalDateTime = (approval != null) ? approval.DateTime : DateTime.UtcNow;
                DateTime approvalLocalDateTime;
                if (updateInfo.UpdateId != null && pm2ApprovalTimes.TryGetValue(updateInfo.UpdateId, out approvalLocalDateTime))
                {
                    approvalDateTime = approvalLocalDateTime;
                }

                if(IsMonitored(updateInfoWithThresholdData))
                {
                    // All three date-based fills receive the approval time converted to local
                    // time, so their comparisons and day counts use one time base.
                    FillDaysBeforeMissing(updateInfoWithThresholdData, approvalDateTime.ToLocalTime(), timestamp);
                    FillDaysNotBeenActioned(updateInfoWithThresholdData, timestamp);
                    FillUnsuccessfulInstallation(updateInfoWithThresholdData, approvalDateTime.ToLocalTime(), lastInstallationWindowLocalTime);
                    FillDaysPendingInstallation(updateInfoWithThresholdData, approvalDateTime.ToLocalTime(), lastInstallationWindowLocalTime, timestamp);
                }
                
                resultUpdateInfo.Add(updateInfoWithThresholdData);
            }

            return resultUpdateInfo;
        }

        /// <summary>
        /// With patch management on, a value is set only when no installation maintenance window
        /// exists and the approval is an approved Install or Uninstall; it counts whole days since
        /// approval. With patch management off, it counts whole days since release. TimeSpan.Days
        /// truncates (2 days 23 hours gives 2) and is negative for a future date.
        /// </summary>
        private void FillDaysBeforeMissing(UpdateInfoWithThresholdData updateInfo, DateTime approvalLocalDateTime, DateTime timestamp)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (!_functionProvider.InstallationMaintenanceWindowExists() &&
                    updateInfo.Approval != null &&
                    updateInfo.Approval.CurrentState.Equals(Metric.State.Approved) &&
                    (updateInfo.Approval.Approval == InstallApprovalStatus || updateInfo.Approval.Approval == UninstallApprovalStatus))
                {
                    updateInfo.DaysBeforeMissingThresholdData = (timestamp - approvalLocalDateTime).Days;
                }
            }
            else
            {
                updateInfo.DaysBeforeMissingThresholdData = (timestamp - updateInfo.UpdateInfo.ReleaseDate).Days;
            }
        }

        /// <summary>
        /// Only with patch management on. Counts whole days since release for updates that have no
        /// approval, are not installed, are not superseded and came from a Local search. Release
        /// dates before the year 2000, such as an unset DateTime of year 1, are treated as absent
        /// and give no value.
        /// </summary>
        private void FillDaysNotBeenActioned(UpdateInfoWithThresholdData updateInfo, DateTime timestamp)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var releasedDate = updateInfo.UpdateInfo.ReleaseDate;
                if (releasedDate.Year < 2000)
                {
                    _logger.WarnFormat("FillDaysNotBeenActioned => Skipping null date: {0}, {1}", updateInfo.UpdateInfo.UpdateId, updateInfo.UpdateInfo.Title);
                    return;
                }

                if (updateInfo.Approval == null && !updateInfo.UpdateInfo.IsInstalled)
                {
                    if (!updateInfo.UpdateInfo.IsSuperseded && IsReportedToNcentral(updateInfo.UpdateInfo))
                    {
                        updateInfo.DaysNotBeenActionedThresholdData = (timestamp - updateInfo.UpdateInfo.ReleaseDate).Days;
                    }
                }
            }
        }

        /// <summary>
        /// Flags an approved Install or Uninstall whose approval came before the last installation
        /// window ran. Example: approval at 08:00 and last window at 10:00 is flagged. Approval at
        /// 11:00 is not flagged here and is counted as pending instead. With no last window,
        /// nothing is flagged.
        /// </summary>
        private void FillUnsuccessfulInstallation(UpdateInfoWithThresholdData updateInfo, DateTime approvalLocalDateTime, DateTime? lastInstallationWindowLocalTime)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (lastInstallationWindowLocalTime != null &&
                    updateInfo.Approval != null &&
                    (updateInfo.Approval.Approval == InstallApprovalStatus || updateInfo.Approval.Approval == UninstallApprovalStatus) &&
                    updateInfo.Approval.CurrentState.Equals(Metric.State.Approved) &&
                    approvalLocalDateTime < lastInstallationWindowLocalTime)
                {
                    updateInfo.UnsuccessfulIstallationThresholdData = true;
                }
            }
        }

        /// <summary>
        /// Counterpart of FillUnsuccessfulInstallation. It needs an installation window to exist
        /// and the approval to be later than the last window run, or no run yet. An approval
        /// exactly at the last window time meets neither condition.
        /// </summary>
        private void FillDaysPendingInstallation(UpdateInfoWithThresholdData updateInfo, DateTime approvalLocalDateTime, DateTime? lastInstallationWindowLocalTime, DateTime timestamp)
        {
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (_functionProvider.InstallationMaintenanceWindowExists() &&
                    updateInfo.Approval != null &&
                    (lastInstallationWindowLocalTime == null || approvalLocalDateTime > lastInstallationWindowLocalTime) &&
                    updateInfo.Approval.CurrentState.Equals(Metric.State.Approved) &&
                    (updateInfo.Approval.Approval == InstallApprovalStatus || updateInfo.Approval.Approval == UninstallApprovalStatus))
                {
                    // The pending days are counted from the same local approval time as the
                    // comparison above, as the other day counts are.
                    updateInfo.DaysPendingInstallationThresholdData = (timestamp - approvalLocalDateTime).Days;
                }
            }
        }

        /// <summary>
        /// Combines the detector's up-to-date check, the saved WUA error (hidden during
        /// suppression) and the existence of an upcoming install window into the threshold text.
        /// </summary>
        private string GetWindowsUpdateClientStatusThreshold()
        {
            bool agentCompletedInstalledMaintenanceWindow;
            try
            {
                agentCompletedInstalledMaintenanceWindow =
                    _functionProvider.AgentCompletedInstalledMaintenanceWindow();
            }
            catch (Exception)
            {
                // old AM trying to send new data to new PM
                _logger.Warn("AgentCompletedInstalledMaintenanceWindow: old PatchManager");
                // A failing query is treated as true, and that value is passed as the
                // missedInstallWindow argument.
                agentCompletedInstalledMaintenanceWindow = true;
            }

            // Each input is read fresh here rather than reused from the status text computation.
            var thresholdStatus = GetWindowsUpdateClientStatus(
                _wuClientDetector.IsWUCUpToDate(),
                ReadWuaErrorWithSuppression(),
                _functionProvider.GetNextInstallEvent().HasValue,
                agentCompletedInstalledMaintenanceWindow);

            // The enum is cast to its integer first, so the text is "1", "0" or "-1" rather than a
            // member name.
            return ((int)thresholdStatus).ToString("d");
        }

        public enum WUCThresholdStatus
        {
            NORMAL = 1,
            WARNING = 0,
            FAILED = -1
        };

        /// <summary>
        /// Up to date: NORMAL without an error, FAILED with one. Not up to date with an error:
        /// WARNING if an install window is coming, otherwise FAILED. Not up to date without an
        /// error: NORMAL if a window is coming, otherwise WARNING. A null or empty error string
        /// counts as no error.
        /// </summary>
        public WUCThresholdStatus GetWindowsUpdateClientStatus(bool upToDate, string wuaError, bool hasUpcomingInstallWindow, bool missedInstallWindow)
        {
            _logger.DebugFormat("GetWindowsUpdateClientStatus(): upToDate: {0} wuaError: {1} hasUpcomingInstallWindow: {2} missedInstallWindow: {3}", upToDate, wuaError, hasUpcomingInstallWindow, missedInstallWindow);

            WUCThresholdStatus thresholdStatus = WUCThresholdStatus.FAILED;
            var noError = string.IsNullOrEmpty(wuaError);

            if (upToDate && noError)
            {
                thresholdStatus = WUCThresholdStatus.NORMAL;
            }
            else if (upToDate && !noError)
            {
                thresholdStatus = WUCThresholdStatus.FAILED;
            }
            else if (!upToDate && !noError && hasUpcomingInstallWindow)
            {
                thresholdStatus = WUCThresholdStatus.WARNING;
            }
            else if (!upToDate && !noError && missedInstallWindow)
            {
                thresholdStatus = WUCThresholdStatus.FAILED;
            }
            else if (!upToDate && !noError && (!hasUpcomingInstallWindow))
            {
                thresholdStatus = WUCThresholdStatus.FAILED;
            }
            else if (!upToDate && noError && hasUpcomingInstallWindow)
            {
                thresholdStatus = WUCThresholdStatus.NORMAL;
            }
            else if (!upToDate && noError && missedInstallWindow)
            {
                thresholdStatus = WUCThresholdStatus.WARNING;
            }
            else if (!upToDate && (noError && !hasUpcomingInstallWindow))
            {
                thresholdStatus = WUCThresholdStatus.WARNING;
            }

            return thresholdStatus;
        }

        /// <summary>
        /// Builds the status text; with patch management off it returns the disabled text at once.
        /// Otherwise, no known online or managed version gives the may-be-available text. Installed
        /// at or above both gives up to date, and installed between managed and online gives update
        /// available. Installed below managed leads to the window checks. WUA error text is
        /// appended, and an exception yields an empty string.
        /// </summary>
        private string GetWindowsUpdateClientStatus(WUCMetadata installed, PatchPrerequisite managed, WUCMetadata latest)
        {
            try
            {
                if (!_functionProvider.IsPatchManagementEnabled())
                {
                    return wucPatchManagementDisabled;
                }

                _logger.DebugFormat("GetWindowsUpdateClientStatus: installed [{0}] managed [{1}] latest [{2}]", installed.Version, managed.Version, latest.Version);

                var installedVersion = new NormalizedVersion(installed.Version);

                // An empty version string leaves the default NormalizedVersion, which the first
                // check below compares against.
                var managedVersion = new NormalizedVersion();
                if (!string.IsNullOrEmpty(managed.Version))
                {
                    managedVersion = new NormalizedVersion(managed.Version);
                }

                var onlineVersion = new NormalizedVersion();
                if(!string.IsNullOrEmpty(latest.Version))
                {
                    onlineVersion = new NormalizedVersion(latest.Version);
                }

                string wucStatus;

                string wuaError = GetWuaErrorMessage();

                // Both the online and managed versions unknown means there is nothing to compare
                // the installed version with.
                if (onlineVersion == new NormalizedVersion() && managedVersion == new NormalizedVersion())
                {
                    wucStatus = wucNewerVersionMayBeAvailable;
                }
                else if (installedVersion >= onlineVersion && installedVersion >= managedVersion)
                {
                    wucStatus = wucUpToDate;
                }
                else if (onlineVersion >= installedVersion && installedVersion >= managedVersion)
                {
                    // Here installed is below online but at least managed. The "Functional" text
                    // is chosen only when there is no WUA error.
                    wucStatus = string.IsNullOrEmpty(wuaError) ? wucFunctionalUpdateAvailable : wucUpdateAvailable;
                }
                else
                {
                    _logger.DebugFormat("GetWindowsUpdateClientStatus: NextInstallEvent has value [{0}]", _functionProvider.GetNextInstallEvent().HasValue);
                    // With no upcoming install event, the required update has no window to be
                    // installed in.
                    if (!_functionProvider.GetNextInstallEvent().HasValue)
                    {
                        wucStatus = wucUpdateRequiredNoWindow;
                    }
                    else
                    {
                        var nextUpdateWindow = _functionProvider.GetNextInstallEvent().Value;
                        
                        // If the managed prerequisite cannot be installed, the status is update
                        // failed, however many attempts were made.
                        if (_functionProvider.PatchPrerequisiteCanBeInstalled(managed))
                        {
                            var attempts = _functionProvider.PatchPrerequisiteNumberOfPreviousInstallationAttempts(managed);

                            // More than one previous attempt selects the failed-attempt text. Both
                            // texts are followed by a space and the next window value.
                            wucStatus = attempts > 1 ?
                                string.Format("{0} {1}", wucLastAttemptFailedScheduled, nextUpdateWindow) :
                                string.Format("{0} {1}", wucScheduledForUpdate, nextUpdateWindow);
                        }
                        else
                        {
                            _logger.Debug("GetWindowsUpdateClientStatus: Update cannot be installed");
                            wucStatus = wucUpdateFailed;
                        }
                    }
                }

                // wuaError is either empty or starts with "<br/>", so it is appended without a
                // separator.
                return wucStatus + wuaError;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("GetWindowsUpdateClientStatus => Error gathering Windows Update Client status. {0}", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns the saved WUA error into display text, checking markers in the order HRESULT,
        /// SEARCH_TIMEOUT, CONVERSION_ERROR, NULL_RESULT; the first match wins. Other texts are
        /// shown raw after a prefix. During suppression or with no error it returns an empty
        /// string.
        /// </summary>
        private string GetWuaErrorMessage()
        {
            string wuaError = ReadWuaErrorWithSuppression();
            if (string.IsNullOrEmpty(wuaError))
            {
                return string.Empty;
            }

            if (wuaError.Contains("HRESULT"))
            {
                return string.Format("<br/>WUA error ({0}): {1} - {2}", ErrorHandler.ExtractCOMException(wuaError),
                                     ErrorHandler.ErrorLookup(wuaError), KbLinkMessage);
            }
            if (wuaError.Contains("SEARCH_TIMEOUT"))
            {
                return string.Format("<br/>WUA scan failed due to timeout. {0}", KbLinkMessage);
            }
            if (wuaError.Contains("CONVERSION_ERROR"))
            {
                return string.Format("<br/>Insufficient memory to continue the execution of the program. {0}", KbLinkMessage);
            }
            if (wuaError.Contains("NULL_RESULT"))
            {
                return string.Format("<br/>Empty result. {0}", KbLinkMessage);
            }

            return string.Format("<br/>Error in patch detection: {0}", wuaError);
        }

        /// <summary>
        /// During error suppression the saved error is reported as empty, so neither the status
        /// text nor the threshold shows it.
        /// </summary>
        private string ReadWuaErrorWithSuppression()
        {
            return IsErrorSuppressionInProgress()
                ? string.Empty
                : _functionProvider.GetSavedWuaError();
        }

        /// <summary>
        /// The last time comes from the Detect result key in the registry. The next time is the
        /// detection event with patch management on, or the asset detection event with it off,
        /// which gives "--" when absent.
        /// </summary>
        private string BuildNextAndLastDetectionScheduleString()
        {
            var lastDetectTimeString = FindLastSuccessfulPatchEventInRegistry(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect");

            String nextScanTimeString;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextScanTime = _functionProvider.GetNextDetectionEvent();
                nextScanTimeString = nextScanTime.HasValue
                                       ? _functionProvider.FormatTimeString(nextScanTime.Value)
                                       : "Detection window has not been defined.";
            }
            else
            {
                var nextScanTime = _functionProvider.GetNextAssetDetectionEvent();
                nextScanTimeString = nextScanTime.HasValue
                                       ? _functionProvider.FormatTimeString(nextScanTime.Value)
                                       : wucEmptyData;
            }

            return FormatNextAndLastString(nextScanTimeString, lastDetectTimeString);
        }

        /// <summary>
        /// An installation in progress takes precedence over a download in progress, which takes
        /// precedence over the schedule text.
        /// </summary>
        private string BuildNextAndLastInstallationScheduleString()
        {
            var lastInstallTimeString = FindLastSuccessfulPatchEventInRegistry(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");

            String nextInstallTimeString;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                if (_functionProvider.IsInstallationInProgress())
                {
                    nextInstallTimeString = "Patch installation is in progress...";
                }
                else if (_functionProvider.IsDownloadInProgress())
                {
                    nextInstallTimeString = "Patch download is in progress...";
                }
                else
                {
                    nextInstallTimeString = BuildInstallStatusString();
                }
            }
            else
            {
                nextInstallTimeString = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(nextInstallTimeString, lastInstallTimeString);
        }

        private String BuildNextAndLastDownloadScheduleString()
        {
            var lastDownloadTimeString = FindLastSuccessfulPatchEventInRegistry(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Download");

            String nextDownloadTimeString;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextDownloadTime = _functionProvider.GetNextDownloadEvent();
                nextDownloadTimeString = nextDownloadTime.HasValue
                                       ? _functionProvider.FormatTimeString(nextDownloadTime.Value)
                                       : "Download window has not been defined.";
            }
            else
            {
                nextDownloadTimeString = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(nextDownloadTimeString, lastDownloadTimeString);
        }

        /// <summary>
        /// The last reboot time always comes from the provider and is formatted even when patch
        /// management is off.
        /// </summary>
        private String BuildNextAndLastRebootScheduleString()
        {
            var lastRebootTime = _functionProvider.GetLastRebootTimeUtc();
            var lastRebootTimeString = _functionProvider.FormatTimeString(lastRebootTime);

            String nextRebootTimeString;
            if (_functionProvider.IsPatchManagementEnabled())
            {
                var nextRebootTime = _functionProvider.GetNextRebootEvent();
                nextRebootTimeString = nextRebootTime.HasValue
                                       ? _functionProvider.FormatTimeString(nextRebootTime.Value)
                                       : "Reboot window has not been defined.";
            }
            else
            {
                nextRebootTimeString = wucPatchManagementDisabled;
            }

            return FormatNextAndLastString(nextRebootTimeString, lastRebootTimeString);
        }

        /// <summary>
        /// Example: next "--" and last "--" give "Next: -- | Last: --".
        /// </summary>
        private string FormatNextAndLastString(String next, String last)
        {
            return String.Format("Next: {0} | Last: {1}", next, last);
        }

        /// <summary>
        /// The next install event is read first either way, but immediate installation takes
        /// precedence over any scheduled time.
        /// </summary>
        private String BuildInstallStatusString()
        {
            var nextInstallTime = _functionProvider.GetNextInstallEvent();

            if (_functionProvider.WillInstallPatchesImmediately())
            {
                return "Installation window configured to patch immediately on approval.";
            }
            else
            {
                return nextInstallTime.HasValue
                           ? _functionProvider.FormatTimeString(nextInstallTime.Value)
                           : "Installation window has not been defined.";
            }
        }

        /// <summary>
        /// Only a string LastSuccessTime value is formatted; a missing or non-string value gives
        /// "--".
        /// </summary>
        private String FindLastSuccessfulPatchEventInRegistry(string regKey)
        {
            var eventTime = _functionProvider.RegistryGetValue(regKey, "LastSuccessTime");
            return eventTime is String
                ? _functionProvider.FormatTimeString((String)eventTime)
                : wucEmptyData;
        }

        /// <summary>
        /// Example with patch management off: "Microsoft Updates: Unmanaged | 3rd Party Updates:
        /// Unmanaged".
        /// </summary>
        private String BuildDownloadSourceString()
        {
            return String.Format("Microsoft Updates: {0} | 3rd Party Updates: {1}", 
                                      GetMsUpdateDownloadStatus(),
                                      GetTPDownloadStatus());
        }

        /// <summary>
        /// Decision order: patch management off; WSUS-only, with or without a server address;
        /// skipped probe repository; known probe address. Finally, the probe cache timeout setting
        /// decides between falling back to Windows Update and reporting no source.
        /// </summary>
        private String GetMsUpdateDownloadStatus()
        {
            if (!_functionProvider.IsPatchManagementEnabled())
            {
                return "Unmanaged";
            }

            bool individualMsUpdateCanComeFromWsus = _functionProvider.GetPatchOnlyUseWsus();

            string wsusAddressAndPort;
            if (individualMsUpdateCanComeFromWsus)
            {
                wsusAddressAndPort = GetWsusAddressAndPort();
                if (!String.IsNullOrEmpty(wsusAddressAndPort))
                {
                    return "WSUS " + wsusAddressAndPort;
                }

                return "No source (WSUS unavailable)";
            }

            string probeIpIfKnown = _functionProvider.GetDownloadSource();
            bool probeCacheTimeoutEnabled = _functionProvider.IsProbeCacheTimeoutEnabled();
            bool skipProbeRepoEnabled = _functionProvider.IsSkipProbeRepoEnabled();

            if (skipProbeRepoEnabled)
            {
                return "Windows Update";
            }

            // A null address means no probe is known. Any non-null string, even an empty one, is
            // shown after "Probe ".
            if (probeIpIfKnown != null)
            {
                return "Probe " + probeIpIfKnown;
            }

            if (!probeCacheTimeoutEnabled)
            {
                return "No source (Probe unavailable, Windows Update not allowed)";
            }

            return "Windows Update (Probe unavailable)";
        }

        /// <summary>
        /// Follows the same order as the Microsoft source, without the WSUS step and with a check
        /// that third-party patch management is on. Its fallback text refers to direct download
        /// from vendors.
        /// </summary>
        private String GetTPDownloadStatus()
        {
            if (!_functionProvider.IsPatchManagementEnabled())
            {
                return "Unmanaged";
            }

            if (!_functionProvider.IsThirdPartyPatchManagementEnabled())
            {
                return "Not Enabled";
            }

            string probeIpIfKnown = _functionProvider.GetDownloadSource();
            bool probeCacheTimeoutEnabled = _functionProvider.IsProbeCacheTimeoutEnabled();
            bool skipProbeRepoEnabled = _functionProvider.IsSkipProbeRepoEnabled();

            if (skipProbeRepoEnabled)
            {
                return "Direct from vendors";
            }

            if (probeIpIfKnown != null)
            {
                return "Probe " + probeIpIfKnown;
            }

            if (probeCacheTimeoutEnabled)
            {
                return "Direct from vendors (Probe unavailable)";
            }

            return "No source (Probe unavailable, Direct from vendors not allowed)";
        }

        /// <summary>
        /// Reads WUServer from the update policy key. A missing value gives an empty string, which
        /// GetMsUpdateDownloadStatus reports as WSUS unavailable.
        /// </summary>
        private String GetWsusAddressAndPort()
        {
            var registryValue = _functionProvider.RegistryGetValue(@"Software\Policies\Microsoft\Windows\WindowsUpdate\", "WUServer");
            if (registryValue != null)
            {
                return registryValue.ToString();
            }
            return String.Empty;
        }
    }
}
