using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// An update with its approval and the threshold values that FillThresholdData sets for it;
    /// a value left unset keeps the update out of that count.
    /// </summary>
    internal class UpdateInfoWithThresholdData
    {
        public UpdateInfo UpdateInfo { get; set; }
        public Metric Approval { get; set; }
        public int? DaysBeforeMissingThresholdData { get; set; }
        public int? DaysNotBeenActionedThresholdData { get; set; }
        public int? DaysPendingInstallationThresholdData { get; set; }
        public bool? UnsuccessfulIstallationThresholdData { get; set; }
    }
}
