/*
 * Base class for the module's tests. Its constructor replaces every agent singleton and static
 * switch used here with a fresh default, so each test starts from the same state whatever earlier
 * tests changed. The only state it sets up is a running wuauserv service. Helpers build a request
 * from "name=value" strings, run it through PatchMonitorV2.Execute and read single scan values
 * back from the response. PatchConfig.xml and any registry values a test writes are removed in
 * Dispose, which xUnit calls after each test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.PatchManagement;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.module.PatchMonitoringModule;
using dradaria.agent.Reboot;
using Microsoft.Win32;
using Xunit;

// The stand-in's state is global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatchMonitoringModule.Tests
{
    /// <summary>
    /// Sets the whole agent state to a running Windows Update service and nothing else, and runs
    /// tasks through the module as the agent does.
    /// </summary>
    public abstract class ModuleTest : IDisposable
    {
        /// <summary>
        /// Task id used by the parameter-only Run overload; a test that needs another passes it
        /// through the full overload.
        /// </summary>
        protected const int TaskId = 7;
        /// <summary>
        /// Each entry holds the subkey and the value name that WriteRegistry set under HKLM, so
        /// Dispose deletes exactly those values.
        /// </summary>
        private readonly List<string[]> _registryValues = new List<string[]>();

        /// <summary>
        /// Each assignment replaces a whole global object or flag rather than editing it, so
        /// nothing a previous test set can survive into the next one.
        /// </summary>
        protected ModuleTest()
        {
            ApplianceConfig.Instance = new ApplianceConfig { PatchSuppressionTimeoutMinutes = 60 };
            DiscoveryConfig.Instance = new DiscoveryConfig();
            ServiceUtil.Services = new Dictionary<string, ServiceUtil.Service> { { "wuauserv", new ServiceUtil.Service { Running = true } } };
            PatchManager.PatchManager.Instance = new PatchManager.PatchManager();
            PostRebootScanMngr.Instance = new PostRebootScanMngr();
            WindowsUpdate.Instance = new WindowsUpdate();
            ApprovalsMngr.Instance = new ApprovalsMngr();
            MaintenanceWindowMngr.Instance = new MaintenanceWindowMngr();
            AgentMaintenanceSchedules.Instance = new AgentMaintenanceSchedules();
            WUAMngr.PrerequisiteCanBeInstalled = false;
            WUAMngr.PreviousInstallationAttempts = 0;
            WindowsUpdateClientDetector.Installed = new WUCMetadata();
            WindowsUpdateClientDetector.Latest = new WUCMetadata();
            WindowsUpdateClientDetector.Managed = new PatchPrerequisite();
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so tests that never wrote a
            // config still dispose without error.
            File.Delete(PatchConfigFile);
            foreach (var value in _registryValues)
            {
                // The key is opened writable because DeleteValue needs it. Passing false lets an
                // already missing value be skipped. The subkey itself is left in place.
                using (var key = Registry.LocalMachine.OpenSubKey(value[0], true))
                {
                    key.DeleteValue(value[1], false);
                }
            }
        }

        private static string PatchConfigFile
        {
            // The same path is written by WritePatchConfig and deleted by Dispose.
            get { return Path.Combine(Utility.GetConfigFolder(), "PatchConfig.xml"); }
        }

        protected static DTOResponse Run(params string[] parameters)
        {
            return Run(new PatchMonitorV2(), TaskId, parameters);
        }

        /// <summary>
        /// Each parameter is split at its first '=' only, so "A=b=c" gives key A and value "b=c". A
        /// parameter with no '=' has no value part and fails on pair[1]. A repeated key keeps its
        /// last value.
        /// </summary>
        protected static DTOResponse Run(PatchMonitorV2 module, int taskId, params string[] parameters)
        {
            var table = new Hashtable();
            foreach (var pair in parameters.Select(x => x.Split(new[] { '=' }, 2)))
            {
                table[pair[0]] = pair[1];
            }
            return module.Execute(new DTORequest(taskId, table));
        }

        protected static string Value(DTOResponse response, string key)
        {
            // Single throws unless the response has exactly one data entry and exactly one cooked
            // item with that detail name, so a missing or duplicated key also fails the test.
            return response.Data.Single().Cooked.Single(x => x.ScanDetail == key).CookedData;
        }

        protected static UpdateInfo Update(string id, Category category, double ageDays, UpdateStatus status = UpdateStatus.Missing)
        {
            // ReleaseDate lies ageDays before now; for example 5.5 gives a release 5 days 12 hours
            // ago.
            return new UpdateInfo { UpdateId = id, Title = "Title " + id, Category = category, Status = status, ReleaseDate = DateTime.Now.AddDays(-ageDays) };
        }

        protected static Metric Approval(string id, string approval, double ageDays)
        {
            // The approval is in the Approved state and dated ageDays before now.
            return new Metric { Guid = id, Approval = approval, CurrentState = Metric.State.Approved, DateTime = DateTime.Now.AddDays(-ageDays) };
        }

        protected static void SetApprovals(params Metric[] approvals)
        {
            // Replaces the whole approval list, so earlier approvals in the same test are dropped.
            ApprovalsMngr.Instance.Approvals = new Approvals { ApprovalsList = approvals.ToList() };
        }

        protected static void SetMaintenanceWindow(string action)
        {
            // Builds a single schedule in JSON text whose one PatchManagement feature allows only
            // the given action. The action is inserted without escaping.
            AgentMaintenanceSchedules.Instance.MaintenanceSchedules =
                "{\"Schedules\":[{\"ScheduleID\":\"1\",\"MaintenanceFeatures\":[{\"Feature\":\"PatchManagement\",\"Actions\":[\"" + action + "\"]}]}]}";
        }

        protected static void WritePatchConfig(string profile)
        {
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(Utility.GetConfigFolder());
            // The profile fragment is wrapped in a Profile root element.
            File.WriteAllText(PatchConfigFile, "<?xml version=\"1.0\"?><Profile>" + profile + "</Profile>");
        }

        protected void WriteRegistry(string subKey, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
            // The value is recorded for Dispose, which removes the value but not the created
            // subkey.
            _registryValues.Add(new[] { subKey, name });
        }
    }
}
