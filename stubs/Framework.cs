// Stand-in for the agent framework: the module base class, its log, the task request, the
// appliance and discovery settings, and the loader of the host state that the stand-in answers from.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.framework
{
    public interface IAgentLog
    {
        void Trace(string message);
        void TraceFormat(string format, params object[] args);
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// Writes each line with its level to standard error.
    /// </summary>
    internal class StandardErrorLog : IAgentLog
    {
        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0} {1} {2}", DateFormatter.FormatTimeString(DateTime.Now), level, message);
        }

        public void Trace(string message) { Write("TRACE", message); }
        public void TraceFormat(string format, params object[] args) { Write("TRACE", string.Format(format, args)); }
        public void Debug(string message) { Write("DEBUG", message); }
        public void DebugFormat(string format, params object[] args) { Write("DEBUG", string.Format(format, args)); }
        public void Warn(string message) { Write("WARN", message); }
        public void Warn(string message, Exception exception) { Write("WARN", message + " " + exception); }
        public void WarnFormat(string format, params object[] args) { Write("WARN", string.Format(format, args)); }
        public void Error(string message) { Write("ERROR", message); }
        public void Error(string message, Exception exception) { Write("ERROR", message + " " + exception); }
        public void ErrorFormat(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }
    }

    public abstract class NBaseModule
    {
        /// <summary>
        /// The file name the agent knows the module by.
        /// </summary>
        public string moduleName;

        public IAgentLog Logger { get; } = new StandardErrorLog();

        public abstract DTOResponse Execute(DTORequest request);
    }

    public class DTORequest
    {
        private readonly Hashtable _taskParameters;

        public DTORequest(int taskId, Hashtable taskParameters)
        {
            TaskID = taskId;
            _taskParameters = taskParameters;
        }

        public int TaskID { get; }

        public Hashtable getTaskParameter()
        {
            return _taskParameters;
        }
    }

    public class ApplianceConfig
    {
        public static ApplianceConfig Instance { get; set; } = AgentState.Load(new ApplianceConfig());

        public int PatchSuppressionTimeoutMinutes { get; set; }
        public bool PatchOnlyUseWSUS { get; set; }
    }

    public class DiscoveryConfig
    {
        public static DiscoveryConfig Instance { get; set; } = AgentState.Load(new DiscoveryConfig());

        public string WuaError { get; set; }
        public string WuaErrorUpdateTime { get; set; }
        public bool PatchSynFlags { get; set; }

        public void TurnoffPatchSynFlags()
        {
            PatchSynFlags = false;
        }
    }

    /// <summary>
    /// The host's state, read once from config/AgentState.json: one object per stand-in class,
    /// named after it, whose members set that class's properties. Without the file or the object
    /// the defaults stand.
    /// </summary>
    internal static class AgentState
    {
        private static JObject _state;

        public static T Load<T>(T target) where T : class
        {
            if (_state == null)
            {
                var file = Path.Combine(Utility.GetConfigFolder(), "AgentState.json");
                _state = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            }

            var values = _state[typeof(T).Name] as JObject;
            if (values == null)
            {
                return target;
            }

            foreach (var value in values.Properties())
            {
                var property = typeof(T).GetProperty(value.Name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                if (property == null)
                {
                    throw new InvalidDataException(string.Format("AgentState.json: {0} has no property {1}", typeof(T).Name, value.Name));
                }
                property.SetValue(property.GetGetMethod().IsStatic ? null : target, value.Value.ToObject(property.PropertyType));
            }
            return target;
        }
    }
}
