// Stand-in for the agent framework: its utilities (config folder, times, the Windows service
// manager), the post-reboot scan flag and the Windows Update Agent error codes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using dradaria.agent.framework;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        public static string GetConfigFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        }

        public static string GetCurrentTimeString()
        {
            return DateFormatter.FormatTimeString(DateTime.Now);
        }

        public static DateTime GetSystemStartupTime(IAgentLog logger)
        {
            return DateTime.Now - TimeSpan.FromMilliseconds((uint)Environment.TickCount);
        }
    }

    public static class DateFormatter
    {
        /// <summary>
        /// Also the format in which Windows Update writes its times to the registry.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string FormatTimeString(DateTime date)
        {
            return date.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatTimeString(string strDate)
        {
            DateTime date;
            return DateTime.TryParseExact(strDate, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? FormatTimeString(date)
                : strDate;
        }
    }

    /// <summary>
    /// Windows services by name; a service not listed is not installed.
    /// </summary>
    public class ServiceUtil
    {
        public class Service
        {
            public bool Running { get; set; }
            public bool Disabled { get; set; }
        }

        public static Dictionary<string, Service> Services { get; set; } = new Dictionary<string, Service>();

        static ServiceUtil()
        {
            AgentState.Load<ServiceUtil>(null);
        }

        public static bool IsRunning(string name)
        {
            Service service;
            return Services.TryGetValue(name, out service) && service.Running;
        }

        public static bool IsDisabled(string name)
        {
            Service service;
            return Services.TryGetValue(name, out service) && service.Disabled;
        }

        public static void StopService(string name, bool wait, TimeSpan timeout)
        {
            Service service;
            if (Services.TryGetValue(name, out service))
            {
                service.Running = false;
            }
        }

        /// <summary>
        /// With force, a disabled service is enabled before it is started.
        /// </summary>
        public static void StartServiceForceSetting(string name, bool wait, TimeSpan timeout, string[] arguments, bool force)
        {
            Service service;
            if (!Services.TryGetValue(name, out service))
            {
                return;
            }
            if (force)
            {
                service.Disabled = false;
            }
            if (!service.Disabled)
            {
                service.Running = true;
            }
        }
    }
}

namespace dradaria.agent.Reboot
{
    public class PostRebootScanMngr
    {
        public static PostRebootScanMngr Instance { get; set; } = AgentState.Load(new PostRebootScanMngr());

        /// <summary>
        /// Set after a reboot, until a live scan has been taken.
        /// </summary>
        public bool DoRealPatchScan { get; set; }
    }
}

namespace PatchErrorCode
{
    public static class ErrorHandler
    {
        private static readonly Dictionary<string, string> WuaErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "0x8024402C", "The proxy or target server name could not be resolved." },
            { "0x80244022", "The update server is temporarily overloaded (HTTP 503)." },
            { "0x8024401C", "The update server timed out waiting for the request (HTTP 408)." },
            { "0x80072EE2", "The connection to the update server timed out." },
            { "0x8024001E", "The operation did not complete because the service or system was shutting down." },
            { "0x80240016", "Another installation is in progress or the system is pending a mandatory restart." },
            { "0x8024000B", "The operation was cancelled." }
        };

        public static string ExtractCOMException(string text)
        {
            var match = Regex.Match(text ?? string.Empty, "0x[0-9A-Fa-f]{8}");
            return match.Success ? match.Value : string.Empty;
        }

        public static string ErrorLookup(string text)
        {
            string description;
            return WuaErrors.TryGetValue(ExtractCOMException(text), out description)
                ? description
                : "Unknown Windows Update Agent error.";
        }

        public static string ErrorLookup(Exception exception)
        {
            return ErrorLookup(exception.Message);
        }
    }
}
