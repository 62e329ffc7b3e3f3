/*
 * Declares the host queries and actions that the monitoring module depends on. They cover two
 * update lists (one from GetUpdates and one from GetSerializedUpdates), control of the Windows
 * Update service, patch-management flags and next events, approvals and their times, the saved WUA
 * error and its time, maintenance windows, the Windows Update client prerequisite, registry reads
 * and time formatting. Because the module reaches the framework only through these members, it can
 * run against any implementation of the interface.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// What PatchMonitorV2 asks of the agent framework; PatchMonitorFunctionProvider answers it.
    /// </summary>
    internal interface IPatchMonitorFunctionProvider
    {
        int GetPatchSuppressionTimeoutMinutes();
        UpdateResult GetUpdates();
        UpdateResult GetSerializedUpdates();
        bool IsPendingReboot();
        DateTime GetLastRebootTimeUtc();
        bool IsSkipProbeRepoEnabled();
        void TurnOffPatchSynFlags();
        bool IsWuaServiceRunning();
        bool IsWuaServiceDisabled();
        void StopWuaService();
        void RestartWuaService();
        bool IsPatchManagementEnabled();
        bool IsThirdPartyPatchManagementEnabled();
        bool DoPostRebootScan();
        Approvals GetApprovals();
        Dictionary<string, DateTime> GetApprovalDateTimes();
        string GetSavedWuaError();
        string GetSavedWuaErrorUpdateTime();
        DateTime? GetNextInstallEvent();
        DateTime? GetNextDetectionEvent();
        DateTime? GetNextDownloadEvent();
        DateTime? GetNextRebootEvent();
        DateTime? GetNextAssetDetectionEvent();
        object RegistryGetValue(string subKey, string name);
        bool IsInstallationInProgress();
        bool IsDownloadInProgress();
        bool WillInstallPatchesImmediately();
        bool AgentCompletedInstalledMaintenanceWindow();
        bool GetPatchOnlyUseWsus();
        string GetDownloadSource();
        bool IsProbeCacheTimeoutEnabled();
        bool PatchPrerequisiteCanBeInstalled(PatchPrerequisite prerequisite);
        int PatchPrerequisiteNumberOfPreviousInstallationAttempts(PatchPrerequisite prerequisite);
        DateTime? LastInstallationMaintenanceWindowTime();
        bool InstallationMaintenanceWindowExists();
        string FormatTimeString(DateTime date);
        string FormatTimeString(string strDate);
    }
}
