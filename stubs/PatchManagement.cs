// Stand-in for the agent framework: its patch management (approvals, maintenance windows and
// schedules, the Windows Update client prerequisite) and the patch manager's schedule.
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement.Objects;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public class PatchPrerequisite
    {
        public string Version { get; set; }
        public string KBNumber { get; set; }
    }

    public class Metric
    {
        public enum State
        {
            NotApproved,
            Approved
        }

        public string Guid { get; set; }
        /// <summary>
        /// Install, Uninstall or Declined.
        /// </summary>
        public string Approval { get; set; }
        public State CurrentState { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class Approvals
    {
        public List<Metric> ApprovalsList { get; set; } = new List<Metric>();
    }

    public enum MaintenanceDataType
    {
        PatchManagement
    }

    public enum MaintenanceDataAction
    {
        InstallApprovedPatches,
        InstallStagedPatches
    }

    public class MaintenanceFeature
    {
        public string Feature { get; set; }
        public List<string> Actions { get; set; } = new List<string>();
    }

    public class MaintenanceSchedule
    {
        public string ScheduleID { get; set; }
        public List<MaintenanceFeature> MaintenanceFeatures { get; set; } = new List<MaintenanceFeature>();
    }

    public class MaintenanceSchedules
    {
        public List<MaintenanceSchedule> Schedules { get; set; }
    }
}

namespace dradaria.agent.framework.PatchManagement.Managers
{
    public class ApprovalsMngr
    {
        public static ApprovalsMngr Instance { get; set; } = AgentState.Load(new ApprovalsMngr());

        public Approvals Approvals { get; set; }
        /// <summary>
        /// Approval times from the second approval source, by update id.
        /// </summary>
        public Dictionary<string, DateTime> ApprovalDateTimes { get; set; } = new Dictionary<string, DateTime>();

        public Approvals CurrentApprovals()
        {
            return Approvals;
        }

        public Dictionary<string, DateTime> GetApprovalDateTimes()
        {
            return ApprovalDateTimes;
        }
    }

    public class MaintenanceWindowMngr
    {
        public static MaintenanceWindowMngr Instance { get; set; } = AgentState.Load(new MaintenanceWindowMngr());

        public bool InstalledMaintenanceWindowCompleted { get; set; }
        public DateTime? LastInstallationWindowTime { get; set; }

        public bool AgentCompletedInstalledMaintenanceWindow()
        {
            return InstalledMaintenanceWindowCompleted;
        }

        public DateTime? LastInstallationMaintenanceWindowTime()
        {
            return LastInstallationWindowTime;
        }
    }

    public class AgentMaintenanceSchedules
    {
        public static AgentMaintenanceSchedules Instance { get; set; } = AgentState.Load(new AgentMaintenanceSchedules());

        /// <summary>
        /// The maintenance schedules as the server sends them: a MaintenanceSchedules document in JSON.
        /// </summary>
        public string MaintenanceSchedules { get; set; }
    }
}

namespace dradaria.agent.framework.PatchManagement.Utilities
{
    public static class StringUtilities
    {
        /// <summary>
        /// Separates the records; the fields inside a record are separated by "&lt;*&gt;".
        /// </summary>
        public const string RecordSeparator = "<|>";

        public static string MergeStrings(string[] strings)
        {
            return string.Join(RecordSeparator, strings);
        }
    }
}

namespace dradaria.agent.framework.PatchManagement
{
    public class WUAMngr
    {
        public static bool PrerequisiteCanBeInstalled { get; set; }
        public static int PreviousInstallationAttempts { get; set; }

        static WUAMngr()
        {
            AgentState.Load<WUAMngr>(null);
        }

        public bool CanBeInstalled(PatchPrerequisite prerequisite)
        {
            return PrerequisiteCanBeInstalled;
        }

        public void CheckPreviousInstallationAttempts(PatchPrerequisite prerequisite, out int attempts)
        {
            attempts = PreviousInstallationAttempts;
        }
    }
}

namespace PatchManager
{
    public class PatchManager
    {
        public static PatchManager Instance { get; set; } = AgentState.Load(new PatchManager());

        public bool IsPatchManagementEnabled { get; set; }
        public bool IsThirdPartyPatchManagementEnabled { get; set; }
        public bool IsProbeCacheTimeoutEnabled { get; set; }
        public bool InstallingUpdates { get; set; }
        public bool DownloadingUpdates { get; set; }
        public bool InstallPatchesImmediately { get; set; }
        /// <summary>
        /// The probe that updates are downloaded from, when one is known.
        /// </summary>
        public string DownloadSource { get; set; }
        public DateTime? NextInstallEvent { get; set; }
        public DateTime? NextDetectionEvent { get; set; }
        public DateTime? NextAssetDetectionEvent { get; set; }
        public DateTime? NextDownloadEvent { get; set; }
        public DateTime? NextRebootEvent { get; set; }

        public DateTime? GetNextDownloadEvent(IAgentLog logger)
        {
            return NextDownloadEvent;
        }

        public DateTime? GetNextRebootEvent(IAgentLog logger)
        {
            return NextRebootEvent;
        }

        public bool WillInstallPatchesImmediately()
        {
            return InstallPatchesImmediately;
        }
    }
}
