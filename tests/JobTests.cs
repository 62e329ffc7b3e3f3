using System;
using System.Globalization;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Utilities;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.module.PatchMonitoringModule;
using Xunit;
using static dradaria.agent.module.PatchMonitoringModule.PatchMonitorV2;

namespace PatchMonitoringModule.Tests
{
    /// <summary>
    /// One test a job of the module (DESIGN.md, 1 to 9).
    /// </summary>
    public class JobTests : ModuleTest
    {
        /// <summary>
        /// The error the tests expect when the Windows Update service stays down: code 201, then
        /// this text.
        /// </summary>
        private const string NotRunning = "201 Automatic Update service is not running.";

        [Fact]
        public void LiveScanReportsMonitoredUpdatesWhilePatchManagementIsOff()
        {
            // The fractional days keep each release date clear of a day boundary, so 10.5 days ago
            // is expected as 10 and 4.5 as 4 at any hour of the run.
            WindowsUpdate.Instance.LiveScan.Updates = new[]
            {
                Update("s2", Category.Security, 4.5),
                Update("s1", Category.Security, 10.5),
                Update("c1", Category.Critical, 30.5, UpdateStatus.Failed),
                Update("h1", Category.Security, 50.5, UpdateStatus.IsHidden),
                Update("d1", Category.Driver, 60.5),
                new UpdateInfo { UpdateId = "t1", Title = "Title t1", Category = Category.ThirdParty, IsThirdParty = true, ReleaseDate = DateTime.Now.AddDays(-70.5) }
            };

            // d1 is a Driver update, outside Patch_Type_List, and the test expects no driver
            // details and a low value of 0 even though Driver is given a priority.
            var response = Run("Patch_Type_List=Security,Critical", "Priority_Security=high", "Priority_Critical=medium", "Priority_Driver=low", "Priority_ThirdParty=low");

            // s1 is listed after s2 in the scan but first in the expected record list, so records
            // are expected oldest first; the hidden h1 is left out although it is a Security
            // update.
            Assert.Equal("s1<*>Title s1<*>10<*>Missing" + StringUtilities.RecordSeparator + "s2<*>Title s2<*>4<*>Missing",
                Value(response, "PATCH_MISSING_SECURITY_DETAILS_V2"));
            Assert.Equal("c1<*>Title c1<*>30<*>Failed", Value(response, "PATCH_MISSING_CRITICAL_DETAILS_V2"));
            Assert.Equal("", Value(response, "PATCH_MISSING_DRIVER_DETAILS_V2"));
            Assert.Equal("", Value(response, "THIRDPARTY_MISSING_DETAILS_V2"));
            // c1 is the only update with the Failed status, so exactly one update is counted with
            // an error.
            Assert.Equal("1", Value(response, "PATCH_WITHERROR_COUNT_V2"));
            // These values are the age in days of the oldest counted update of each priority, not
            // a count: s1 gives 10 for high because the hidden h1 at 50 is not taken, and the
            // Failed c1 still gives 30 for medium.
            Assert.Equal("10", Value(response, "HIGH_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            Assert.Equal("30", Value(response, "MEDIUM_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            Assert.Equal("0", Value(response, "LOW_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
            Assert.Equal("Patch management is turned off", Value(response, "WINDOWS_UPDATE_CLIENT_STATUS_V2"));
        }

        [Fact]
        public void PatchManagementReportsFromTheSavedScanWithApprovalsAndWindows()
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            // The live scan holds only "live", which must not appear in the details: with patch
            // management on, the report comes from the saved scan.
            WindowsUpdate.Instance.LiveScan.Updates = new[] { Update("live", Category.Security, 1.5) };
            WindowsUpdate.Instance.SavedScan.Updates = new[]
            {
                Update("u1", Category.Security, 40.5),
                Update("u2", Category.Critical, 30.5),
                Update("u3", Category.Update, 20.5),
                new UpdateInfo { UpdateId = "u4", Title = "Title u4", Category = Category.Update, SearchSource = SearchSource.Online, ReleaseDate = DateTime.Now.AddDays(-25.5) },
                Update("u5", Category.Update, 35.5)
            };
            // u1 was approved 10.5 days ago, before the last installation window 5 days ago, and
            // is still missing, so it counts as a failed installation; u2, approved 2.5 days ago
            // after that window, is pending with 2 days; u5 is declined.
            SetApprovals(Approval("u1", "Install", 10.5), Approval("u2", "Install", 2.5), Approval("u5", "Declined", 3.5));
            SetMaintenanceWindow("InstallApprovedPatches");
            MaintenanceWindowMngr.Instance.LastInstallationWindowTime = DateTime.Now.AddDays(-5);

            var response = Run("Patch_Type_List=Security,Critical,Update", "Priority_Security=high", "Priority_Critical=medium", "Priority_Update=low");

            // Failed-installation records carry True in the third field, where the other details
            // carry days.
            Assert.Equal("u1<*>Title u1<*>True<*>Missing", Value(response, "PATCH_FAILED_INSTALL_SECURITY_DETAILS_V2"));
            Assert.Equal("u2<*>Title u2<*>2<*>Missing", Value(response, "PATCH_PENDING_INSTALL_CRITICAL_DETAILS_V2"));
            // u3 is the only unapproved update listed: u4 differs from it only by its online
            // search source, and u5 by its Declined approval.
            Assert.Equal("u3<*>Title u3<*>20<*>Missing", Value(response, "PATCH_NOT_APPROVED_UPDATE_DETAILS_V2"));
            Assert.Equal("", Value(response, "PATCH_MISSING_SECURITY_DETAILS_V2"));
            // u1 is the one high-priority failed installation; the medium-priority u2 is pending,
            // not unsuccessful.
            Assert.Equal("1", Value(response, "HIGH_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION"));
            Assert.Equal("0", Value(response, "MEDIUM_PRIORITY_PATCHES_UNSUCCESSFUL_INSTALLATION"));
            // 20 is the age of u3; u4 at 25 or u5 at 35 would have raised it, so neither counts as
            // not actioned.
            Assert.Equal("20", Value(response, "LOW_PRIORITY_PATCHES_NOT_ACTIONED"));
            // An installation window is set, so the without-window value for high priority is 0
            // although u1 is still missing.
            Assert.Equal("0", Value(response, "HIGH_PRIORITY_PATCHES_MISSING_WITHOUT_WINDOW"));
        }

        [Fact]
        public void SummaryReportsDownloadSourcesAndSchedules()
        {
            var manager = PatchManager.PatchManager.Instance;
            manager.IsPatchManagementEnabled = true;
            manager.IsThirdPartyPatchManagementEnabled = true;
            manager.DownloadingUpdates = true;
            manager.NextDetectionEvent = new DateTime(2026, 12, 15, 1, 0, 0);
            manager.NextRebootEvent = new DateTime(2026, 12, 20, 4, 0, 0);
            ApplianceConfig.Instance.PatchOnlyUseWSUS = true;
            // The WSUS address is read from the WUServer policy value and, with PatchOnlyUseWSUS
            // set, is named as the only Microsoft source.
            WriteRegistry(@"Software\Policies\Microsoft\Windows\WindowsUpdate", "WUServer", "http://127.0.0.1:8530");
            const string results = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\";
            // The last times are stored in the registry in the same yyyy-MM-dd HH:mm:ss form that
            // the response uses, so they come through unchanged.
            WriteRegistry(results + "Detect", "LastSuccessTime", "2026-12-13 01:00:00");
            WriteRegistry(results + "Install", "LastSuccessTime", "2026-12-06 02:00:00");
            WritePatchConfig("<ProbeCacheTimeoutInMins>0</ProbeCacheTimeoutInMins>");

            var response = Run("Patch_Type_List=Security");

            // Third-party patch management is on, so the third-party source is reported as direct
            // from vendors.
            Assert.Equal("Microsoft Updates: WSUS http://127.0.0.1:8530 | 3rd Party Updates: Direct from vendors", Value(response, "PATCH_DOWNLOAD_SOURCE_V2"));
            Assert.Equal("Next: 2026-12-15 01:00:00 | Last: 2026-12-13 01:00:00", Value(response, "NEXT_AND_LAST_SCAN_SCHEDULE_V2"));
            // With DownloadingUpdates set, the next installation time is replaced by the
            // in-progress text.
            Assert.Equal("Next: Patch download is in progress... | Last: 2026-12-06 02:00:00", Value(response, "NEXT_AND_LAST_INSTALLATION_SCHEDULE_V2"));
            // No next download event is set and no last download is recorded, which gives the
            // not-defined text and "--".
            Assert.Equal("Next: Download window has not been defined. | Last: --", Value(response, "NEXT_AND_LAST_DOWNLOAD_SCHEDULE_V2"));
            // The last reboot is derived from the system start time, which differs between
            // machines and runs, so only the next part is checked exactly.
            Assert.StartsWith("Next: 2026-12-20 04:00:00 | Last: ", Value(response, "NEXT_AND_LAST_REBOOT_SCHEDULE_V2"));
        }

        [Fact]
        public void WindowsUpdateClientVersionsStatusAndThreshold()
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            PatchManager.PatchManager.Instance.NextInstallEvent = DateTime.Now.AddDays(3);
            // Installed 7.9.9600.18970 is below the latest 7.9.9600.19005 but equal to the managed
            // version, so the client is not up to date and an update is reported as available.
            WindowsUpdateClientDetector.Installed = new WUCMetadata { Version = "7.9.9600.18970" };
            WindowsUpdateClientDetector.Latest = new WUCMetadata { Version = "7.9.9600.19005", KB = "4535680" };
            WindowsUpdateClientDetector.Managed = new dradaria.agent.framework.PatchManagement.Objects.PatchPrerequisite { Version = "7.9.9600.18970", KBNumber = "KB4474419" };

            var response = Run("Patch_Type_List=Security");

            Assert.Equal("7.9.9600.18970", Value(response, "WINDOWS_UPDATE_CLIENT_INSTALLED_VERSION_V2"));
            Assert.Equal("7.9.9600.18970", Value(response, "WINDOWS_UPDATE_CLIENT_MANAGED_VERSION_V2"));
            Assert.Equal("7.9.9600.19005", Value(response, "WINDOWS_UPDATE_CLIENT_LATEST_VERSION_V2"));
            Assert.Equal("KB4474419", Value(response, "WINDOWS_UPDATE_CLIENT_MANAGED_KB_V2"));
            // The latest KB is stored as bare digits and reported with a KB prefix; the managed KB
            // already has the prefix and is reported unchanged.
            Assert.Equal("KB4535680", Value(response, "WINDOWS_UPDATE_CLIENT_LATEST_KB_V2"));
            Assert.Equal("Functional, update available", Value(response, "WINDOWS_UPDATE_CLIENT_STATUS_V2"));
            Assert.Equal("1", Value(response, "WINDOWS_UPDATE_CLIENT_THRESHOLD_STATUS_V2"));
        }

        [Fact]
        public void RebootIsRequiredAfterTheLastInstallation()
        {
            WindowsUpdate.Instance.RebootAfterLastInstall = true;

            Assert.Equal("1", Value(Run("Patch_Type_List=Security"), "REBOOT_REQUIRED_V2"));
        }

        [Fact]
        public void BadTaskIsAnsweredWithError102AndItsOwnTaskId()
        {
            // The same module first runs a good task, so this test shows that a failing task is
            // answered with its own id 2, not with one kept from the earlier run.
            var module = new PatchMonitorV2();
            Run(module, 1, "Patch_Type_List=Security");

            var response = Run(module, 2, "Priority_Security=high");

            Assert.Equal("2", response.TaskID);
            // The request has no Patch_Type_List, which gives error 102 and no data at all.
            Assert.Equal("102 Missing patch type list parameter", response.Error);
            Assert.Empty(response.Data);
        }

        /// <summary>
        /// In these rows, a stopped service that is enabled is started with no error, and a service
        /// that is not installed stays down with error 201. A disabled service is left down outside
        /// patch management, but under patch management it is enabled and started.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, true, null)]
        [InlineData(false, false, false, false, NotRunning)]
        [InlineData(true, true, false, false, NotRunning)]
        [InlineData(true, true, true, true, null)]
        public void StoppedWindowsUpdateServiceIsRestartedOrReported(bool installed, bool disabled, bool patchManagement, bool runningAfter, string error)
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = patchManagement;
            // After the list is cleared, wuauserv counts as not installed unless the row adds it.
            ServiceUtil.Services.Clear();
            if (installed)
            {
                // Running is left false, so every row starts with the service stopped.
                ServiceUtil.Services["wuauserv"] = new ServiceUtil.Service { Disabled = disabled };
            }

            var response = Run("Patch_Type_List=Security");

            Assert.Equal(error, response.Error);
            Assert.Equal(runningAfter, ServiceUtil.IsRunning("wuauserv"));
        }

        /// <summary>
        /// Without ErrorStartTime, a failing live scan gets the minimal response; with an error
        /// that began 10 minutes ago, the run is inside the suppression window and gets no data.
        /// The th-TH row repeats that under a culture with another calendar.
        /// </summary>
        [Theory]
        [InlineData(null, true, null)]
        [InlineData(10, false, null)]
        [InlineData(10, false, "th-TH")]
        public void LiveScanErrorGetsAMinimalResponseOnlyOutsideTheSuppressionWindow(int? errorMinutesAgo, bool minimal, string culture)
        {
            // A disabled service outside patch management is not restarted, so the second attempt follows at once.
            ServiceUtil.Services["wuauserv"].Disabled = true;
            // 0x8024402C is one of the codes in the error table, so this failure is handled as a
            // known Windows Update Agent error, unlike the unlisted text in
            // OtherScanFailureIsAnsweredWith201.
            WindowsUpdate.Instance.ScanError = "Exception from HRESULT: 0x8024402C";
            var parameters = new[] { "Patch_Type_List=Security" };
            if (errorMinutesAgo.HasValue)
            {
                parameters = parameters.Concat(new[] { "ErrorStartTime=" + DateTime.Now.AddMinutes(-errorMinutesAgo.Value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }).ToArray();
            }

            // The server's time reads the same on a machine of another culture and calendar.
            var machineCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = culture == null ? machineCulture : new CultureInfo(culture);
            DTOResponse response;
            try
            {
                response = Run(parameters);
            }
            finally
            {
                // Restoring the culture in finally keeps a failing run from leaving the Thai
                // culture in place for later tests.
                CultureInfo.CurrentCulture = machineCulture;
            }

            // No row reports an error: the known WUA error is answered either with the minimal
            // data or with nothing.
            Assert.Null(response.Error);
            Assert.Equal(minimal, response.Data.Any());
            if (minimal)
            {
                var keys = response.Data.Single().Cooked.Select(x => x.ScanDetail).ToList();
                Assert.Contains("PATCH_DOWNLOAD_SOURCE_V2", keys);
                Assert.Contains("WINDOWS_UPDATE_CLIENT_STATUS_V2", keys);
                Assert.Contains("REBOOT_REQUIRED_V2", keys);
                // The minimal response keeps the summary values but leaves out the counts taken
                // from scan data.
                Assert.DoesNotContain("PATCH_WITHERROR_COUNT_V2", keys);
            }
        }

        [Fact]
        public void SavedWuaErrorIsNotTakenAsDataAndIsSuppressedFromItsOwnTime()
        {
            PatchManager.PatchManager.Instance.IsPatchManagementEnabled = true;
            // The saved scan holds an update that must not be reported while a saved WUA error
            // stands.
            WindowsUpdate.Instance.SavedScan.Updates = new[] { Update("saved", Category.Security, 5.5) };
            DiscoveryConfig.Instance.WuaError = "Exception from HRESULT: 0x80244022";
            // No ErrorStartTime parameter is passed, so the suppression is measured from this
            // saved time; the empty response shows that an error 10 minutes old is still inside
            // the window.
            DiscoveryConfig.Instance.WuaErrorUpdateTime = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss");
            // The stopped service is expected to be running after the task, because patch
            // management is on.
            ServiceUtil.Services["wuauserv"].Running = false;

            var response = Run("Patch_Type_List=Security");

            Assert.Null(response.Error);
            Assert.Empty(response.Data);
            Assert.True(ServiceUtil.IsRunning("wuauserv"));
        }

        [Fact]
        public void OtherScanFailureIsAnsweredWith201()
        {
            // This text contains no 0x code, so it matches no entry in the error table and is
            // expected back as error 201 followed by the text.
            WindowsUpdate.Instance.ScanError = "Access is denied";

            Assert.StartsWith("201 Access is denied", Run("Patch_Type_List=Security").Error);
        }

        /// <summary>
        /// With an error, an up-to-date client is FAILED; an outdated one is WARNING in the row
        /// with both an upcoming and a missed window, and FAILED in the rows without an upcoming
        /// window. Without an error, an up-to-date client is NORMAL; an outdated one is NORMAL with
        /// an upcoming window and WARNING without one.
        /// </summary>
        [Theory]
        [InlineData(true, null, false, false, WUCThresholdStatus.NORMAL)]
        [InlineData(true, "error", true, false, WUCThresholdStatus.FAILED)]
        [InlineData(false, "error", true, true, WUCThresholdStatus.WARNING)]
        [InlineData(false, "error", false, true, WUCThresholdStatus.FAILED)]
        [InlineData(false, "error", false, false, WUCThresholdStatus.FAILED)]
        [InlineData(false, null, true, true, WUCThresholdStatus.NORMAL)]
        [InlineData(false, null, false, true, WUCThresholdStatus.WARNING)]
        [InlineData(false, null, false, false, WUCThresholdStatus.WARNING)]
        public void ClientThresholdStatus(bool upToDate, string wuaError, bool hasUpcomingInstallWindow, bool missedInstallWindow, WUCThresholdStatus expected)
        {
            Assert.Equal(expected, new PatchMonitorV2().GetWindowsUpdateClientStatus(upToDate, wuaError, hasUpcomingInstallWindow, missedInstallWindow));
        }
    }
}
