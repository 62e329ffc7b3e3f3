/*
 * Theories that each change a small part of the global state prepared by ModuleTest, run the
 * module once and compare named scan values in its response. One group checks how a Priority_
 * parameter places the Security category's missing count under high, medium or low. Another checks
 * how PatchConfig.xml's PendingReboot and ProbeCacheTimeoutInMins change the reboot flag and the
 * reported download source. The rest check how the maintenance window's action decides whether an
 * approved update is pending install, and how the client status text follows from installed,
 * managed and latest versions.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.Reboot;
using Xunit;

namespace PatchMonitoringModule.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests : ModuleTest
    {
        /// <summary>
        /// One Security update 5.5 days old gives the expected 5 under the named priority. "High"
        /// with a capital and "not_monitored" put it under no priority, so the rows expect
        /// case-sensitive matching.
        /// </summary>
        [Theory]
        [InlineData("high", "5", "0", "0")]
        [InlineData("medium", "0", "5", "0")]
        [InlineData("low", "0", "0", "5")]
        [InlineData("High", "0", "0", "0")]
        [InlineData("not_monitored", "0", "0", "0")]
        public void PriorityParameterPutsItsCategoryInOnePriority(string priority, string high, string medium, string low)
        {
            WindowsUpdate.Instance.LiveScan.Updates = new[] { Update("s1", Category.Security, 5.5) };

            var response = Run("Patch_Type_List=Security", "Priority_Security=" + priority);

            Assert.Equal(high, Value(response, "HIGH_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            Assert.Equal(medium, Value(response, "MEDIUM_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            Assert.Equal(low, Value(response, "LOW_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
        }

        /// <summary>
        /// With no profile file the reboot flag is 0 and the probe at DownloadSource is named.
        /// ProbeCacheTimeoutInMins 0 names Windows Update instead, while 30 keeps the probe, and
        /// PendingReboot 1 sets the flag.
        /// </summary>
        [Theory]
        [InlineData(null, "0", "Probe 127.0.0.1")]
        [InlineData("<PendingReboot>0</PendingReboot><ProbeCacheTimeoutInMins>0</ProbeCacheTimeoutInMins>", "0", "Windows Update")]
        [InlineData("<PendingReboot>1</PendingReboot><ProbeCacheTimeoutInMins>30</ProbeCacheTimeoutInMins>", "1", "Probe 127.0.0.1")]
        public void PatchConfigSetsPendingRebootAndSkippingTheProbe(string profile, string reboot, string microsoftSource)
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            PatchManager.PatchManager.Instance.DownloadSource = "127.0.0.1";
            // A null profile writes no file, so the first row checks the defaults.
            if (profile != null)
            {
                WritePatchConfig(profile);
            }

            var response = Run("Patch_Type_List=Security");

            Assert.Equal(reboot, Value(response, "REBOOT_REQUIRED_V2"));
            Assert.Equal("Microsoft Updates: " + microsoftSource + " | 3rd Party Updates: Not Enabled", Value(response, "PATCH_DOWNLOAD_SOURCE_V2"));
        }

        /// <summary>
        /// The update was released 9.5 days ago but approved 3.5 days ago. Under a download-only
        /// window the expected missing count is 3, matching the approval's age rather than the
        /// release's, and nothing is pending. An install window moves the update into the pending
        /// list and the count drops to 0.
        /// </summary>
        [Theory]
        [InlineData("DownloadApprovedPatches", "3", "")]
        [InlineData("InstallStagedPatches", "0", "u1<*>Title u1<*>3<*>Missing")]
        public void OnlyAnInstallWindowMakesAnApprovedUpdatePending(string action, string missingDays, string pending)
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            WindowsUpdate.Instance.SavedScan.Updates = new[] { Update("u1", Category.Security, 9.5) };
            SetApprovals(Approval("u1", "Install", 3.5));
            SetMaintenanceWindow(action);

            var response = Run("Patch_Type_List=Security", "Priority_Security=high");

            Assert.Equal(missingDays, Value(response, "HIGH_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            // Pending details join id, title, days since approval and status with "<*>".
            Assert.Equal(pending, Value(response, "PATCH_PENDING_INSTALL_SECURITY_DETAILS_V2"));
        }

        /// <summary>
        /// With no managed version only a possible update is reported. Installed equal to latest is
        /// up to date, and between managed and latest is functional. NULL_RESULT adds its text.
        /// Below managed, the install window, prerequisite flag and attempt count choose between no
        /// window, scheduled, retried and failed.
        /// </summary>
        [Theory]
        [InlineData("1.0", null, null, null, false, false, 0, "A newer version may be available")]
        [InlineData("2.0", "1.0", "2.0", null, false, false, 0, "Up to date")]
        [InlineData("1.5", "1.0", "2.0", null, false, false, 0, "Functional, update available")]
        [InlineData("1.5", "1.0", "2.0", "NULL_RESULT", false, false, 0, "Update available<br/>Empty result. ")]
        [InlineData("1.0", "1.5", "2.0", null, false, false, 0, "Update is required but no upcoming installation windows found")]
        [InlineData("1.0", "1.5", "2.0", null, true, true, 1, "Scheduled for automatic update ")]
        [InlineData("1.0", "1.5", "2.0", null, true, true, 2, "Last install attempt failed, scheduled for automatic update ")]
        [InlineData("1.0", "1.5", "2.0", null, true, false, 0, "Update failed")]
        public void ClientStatusComparesTheInstalledVersionWithTheManagedAndLatest(string installed, string managed, string latest,
            string wuaError, bool installWindow, bool canBeInstalled, int attempts, string status)
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            PostRebootScanMngr.Instance.DoRealPatchScan = true;
            // The install window is three days ahead, or there is none.
            PatchManager.PatchManager.Instance.NextInstallEvent = installWindow ? DateTime.Now.AddDays(3) : (DateTime?)null;
            DiscoveryConfig.Instance.WuaError = wuaError;
            WUAMngr.PrerequisiteCanBeInstalled = canBeInstalled;
            WUAMngr.PreviousInstallationAttempts = attempts;
            WindowsUpdateClientDetector.Installed = new WUCMetadata { Version = installed };
            WindowsUpdateClientDetector.Latest = new WUCMetadata { Version = latest };
            WindowsUpdateClientDetector.Managed = new PatchPrerequisite { Version = managed };

            // In the comparison below, Math.Min keeps Substring in range when the text is shorter
            // than the expected status, so a short text fails the assertion instead of throwing.
            var text = Value(Run("Patch_Type_List=Security"), "WINDOWS_UPDATE_CLIENT_STATUS_V2");

            // A status that ends in a space goes on with the install window's time or the error's text.
            Assert.Equal(status, status.EndsWith(" ") ? text.Substring(0, Math.Min(status.Length, text.Length)) : text);
        }
    }
}
