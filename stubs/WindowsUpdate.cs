// Stand-in for the agent framework: its wrapper of the Windows Update Agent (scans, updates, the
// reboot flag) and of the Windows Update client's versions.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.WindowsUpdate
{
    public enum WindowsUpdateClient
    {
        Microsoft
    }

    public enum Category
    {
        Unknown,
        Security,
        Critical,
        ServicePack,
        Rollup,
        FeaturePack,
        Update,
        Driver,
        DefinitionFile,
        Tools,
        Upgrade,
        ThirdParty
    }

    public enum UpdateStatus
    {
        Missing,
        Failed,
        IsHidden,
        NotApproved,
        Superseded
    }

    public enum SearchSource
    {
        Local,
        Online
    }

    public class UpdateInfo
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }
        public Category Category { get; set; }
        public UpdateStatus Status { get; set; }
        public DateTime ReleaseDate { get; set; }
        public bool IsThirdParty { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsSuperseded { get; set; }
        public SearchSource SearchSource { get; set; }

        public string CategoryString { get { return Category.ToString(); } }
        public string StatusString { get { return Status.ToString(); } }
        public string ReleaseDateUtcString { get { return DateFormatter.FormatTimeString(ReleaseDate.ToUniversalTime()); } }

        public override bool Equals(object obj)
        {
            var other = obj as UpdateInfo;
            return other != null && UpdateId == other.UpdateId && Title == other.Title && Category == other.Category &&
                   Status == other.Status && ReleaseDate == other.ReleaseDate && IsThirdParty == other.IsThirdParty &&
                   IsInstalled == other.IsInstalled && IsSuperseded == other.IsSuperseded && SearchSource == other.SearchSource;
        }

        public override int GetHashCode()
        {
            return (UpdateId ?? string.Empty).GetHashCode();
        }
    }

    public class UpdateResult
    {
        public UpdateInfo[] Updates { get; set; } = new UpdateInfo[0];
    }

    public class WindowsUpdate
    {
        public static WindowsUpdate Instance { get; set; } = AgentState.Load(new WindowsUpdate());

        public UpdateResult LiveScan { get; set; } = new UpdateResult();
        public UpdateResult SavedScan { get; set; } = new UpdateResult();
        /// <summary>
        /// Set, the live scan fails with this text, e.g. "Exception from HRESULT: 0x8024402C".
        /// </summary>
        public string ScanError { get; set; }
        public bool RebootAfterLastInstall { get; set; }

        public UpdateResult Updates(WindowsUpdateClient client, bool online)
        {
            if (!string.IsNullOrEmpty(ScanError))
            {
                throw new COMException(ScanError);
            }
            return LiveScan;
        }

        public UpdateResult SerializedUpdates(WindowsUpdateClient client)
        {
            return SavedScan;
        }

        public bool IsRebootAfterLastInstall()
        {
            return RebootAfterLastInstall;
        }
    }

    /// <summary>
    /// A dotted numeric version compared part by part; a missing part counts as 0.
    /// </summary>
    public class NormalizedVersion
    {
        private readonly int[] _parts;

        public NormalizedVersion() : this(null)
        {
        }

        public NormalizedVersion(string version)
        {
            _parts = string.IsNullOrEmpty(version)
                ? new int[0]
                : version.Split('.').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        private static int Compare(NormalizedVersion a, NormalizedVersion b)
        {
            for (int i = 0; i < Math.Max(a._parts.Length, b._parts.Length); i++)
            {
                int left = i < a._parts.Length ? a._parts[i] : 0;
                int right = i < b._parts.Length ? b._parts[i] : 0;
                if (left != right)
                {
                    return left.CompareTo(right);
                }
            }
            return 0;
        }

        public static bool operator ==(NormalizedVersion a, NormalizedVersion b) { return Compare(a, b) == 0; }
        public static bool operator !=(NormalizedVersion a, NormalizedVersion b) { return Compare(a, b) != 0; }
        public static bool operator >=(NormalizedVersion a, NormalizedVersion b) { return Compare(a, b) >= 0; }
        public static bool operator <=(NormalizedVersion a, NormalizedVersion b) { return Compare(a, b) <= 0; }

        public override bool Equals(object obj)
        {
            var other = obj as NormalizedVersion;
            return !ReferenceEquals(other, null) && Compare(this, other) == 0;
        }

        public override int GetHashCode()
        {
            return _parts.Reverse().SkipWhile(x => x == 0).Aggregate(17, (hash, x) => hash * 31 + x);
        }
    }

    public class WUCMetadata
    {
        public string Version { get; set; }
        public string KB { get; set; }
    }

    public interface IWindowsUpdateClientDetector
    {
        WUCMetadata GetInstalledWUCVersion();
        WUCMetadata GetLatestWUCMetadataFromSIS();
        PatchPrerequisite GetManagedWUCMetadataFromSIS();
        bool IsWUCUpToDate();
    }

    public class WindowsUpdateClientDetector : IWindowsUpdateClientDetector
    {
        public static WUCMetadata Installed { get; set; } = new WUCMetadata();
        public static WUCMetadata Latest { get; set; } = new WUCMetadata();
        public static PatchPrerequisite Managed { get; set; } = new PatchPrerequisite();

        private readonly IAgentLog _logger;

        static WindowsUpdateClientDetector()
        {
            AgentState.Load<WindowsUpdateClientDetector>(null);
        }

        public WindowsUpdateClientDetector(IAgentLog logger)
        {
            _logger = logger;
        }

        public WUCMetadata GetInstalledWUCVersion()
        {
            return Installed;
        }

        public WUCMetadata GetLatestWUCMetadataFromSIS()
        {
            return Latest;
        }

        public PatchPrerequisite GetManagedWUCMetadataFromSIS()
        {
            return Managed;
        }

        public bool IsWUCUpToDate()
        {
            var installed = new NormalizedVersion(Installed.Version);
            var upToDate = installed >= new NormalizedVersion(Latest.Version) && installed >= new NormalizedVersion(Managed.Version);
            _logger.DebugFormat("IsWUCUpToDate => {0}", upToDate);
            return upToDate;
        }
    }
}
