// Stand-in for the agent framework: the response that the agent sends to its server.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace dradaria.agent.framework.serverproxy
{
    public class T_Cooked
    {
        public string ScanDetail { get; set; }
        public string CookedData { get; set; }
    }

    public class T_Data
    {
        public int TaskID { get; set; }
        public string LocalScanTime { get; set; }
        public T_Cooked[] Cooked { get; set; }
    }

    public class DTOResponse
    {
        /// <summary>
        /// The empty response: nothing to report.
        /// </summary>
        public DTOResponse()
        {
        }

        public DTOResponse(string taskId, string time, string error)
        {
            TaskID = taskId;
            Time = time;
            Error = error;
        }

        public DTOResponse(T_Data[] data)
            : this(data[0].TaskID.ToString(CultureInfo.InvariantCulture), data[0].LocalScanTime, null)
        {
            Data = data;
        }

        public string TaskID { get; }
        public string Time { get; }
        public string Error { get; }
        public T_Data[] Data { get; } = new T_Data[0];

        public string dumpToString2()
        {
            var lines = new List<string> { "TaskID=" + TaskID, "Time=" + Time, "Error=" + Error };
            lines.AddRange(Data.SelectMany(x => x.Cooked).Select(x => x.ScanDetail + "=" + x.CookedData));
            return string.Join("\n", lines);
        }
    }
}
