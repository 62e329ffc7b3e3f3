/*
 * Turns a patch-monitoring task request's parameter hashtable into typed values: the task id, a
 * required patch type list, an optional error start time, and three lists that sort each Category
 * enum value by its priority parameter. The constructor does all the work and throws when the
 * parameter table or the type list is missing.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.framework;

namespace dradaria.agent.module.PatchMonitoringModule
{
    class PatchMonitorTaskParams
    {
        private readonly IAgentLog _logger;
        /// <summary>
        /// Read only during construction.
        /// </summary>
        private readonly Hashtable _params;

        private const string PatchTypeListKey = "Patch_Type_List";
        private const string ErrorTimeKey = "ErrorStartTime";
        private const string highKey = "high";
        private const string mediumKey = "medium";
        private const string lowKey = "low";
        private const string notMonitoredKey = "not_monitored";

        public int TaskId { get; private set; }
        public string TypeList { get; private set; }
        public DateTime? ErrorTime { get; set; }
        public System.Collections.Generic.IEnumerable<Category> PriorityHigh { get; private set; }
        public System.Collections.Generic.IEnumerable<Category> PriorityMedium { get; private set; }
        public System.Collections.Generic.IEnumerable<Category> PriorityLow { get; private set; }

        public PatchMonitorTaskParams(IAgentLog logger, DTORequest request)
        {
            _logger = logger;
            TaskId = request.TaskID;
            _params = request.getTaskParameter();
            if (_params == null)
            {
                throw new ArgumentNullException("parameters");
            }

            if (_params.ContainsKey(PatchTypeListKey))
            {
                // The cast throws InvalidCastException if the value is not a string.
                TypeList = (string) _params[PatchTypeListKey];
            }
            else
            {
                throw new Exception("Missing patch type list parameter");
            }

            if (_params.ContainsKey(ErrorTimeKey))
            { 
                // Parsed with the invariant culture, so the server's time reads the same whatever
                // the machine's culture. A malformed string throws FormatException, which
                // propagates out of the constructor.
                ErrorTime = DateTime.Parse((string) _params[ErrorTimeKey], CultureInfo.InvariantCulture);
            }
            else
            {
                ErrorTime = null;
            }

            InitializePriorities();
        }

        /// <summary>
        /// Looks up "Priority_" followed by each Category member's name, so a member named A reads
        /// the key "Priority_A". Categories with no key, or with "not_monitored", end up in none of
        /// the lists. Matching is case-sensitive, so "High" is logged as unknown and dropped
        /// instead of added. A non-string value makes the switch cast throw.
        /// </summary>
        private void InitializePriorities()
        {
            var high = new System.Collections.Generic.List<Category>();
            var medium = new System.Collections.Generic.List<Category>();
            var low = new System.Collections.Generic.List<Category>();
            var categories = Enum.GetValues(typeof (Category)).Cast<Category>().ToList();
            foreach (var cat in categories)
            {
                var parameterName = "Priority_" + cat;
                if (_params.ContainsKey(parameterName))
                {
                    switch ((string)_params[parameterName])
                    {
                        case notMonitoredKey:
                            break;
                        case highKey:
                            high.Add(cat);
                            break;
                        case mediumKey:
                            medium.Add(cat);
                            break;
                        case lowKey:
                            low.Add(cat);
                            break;
                        default:
                            _logger.ErrorFormat("ctor: Unknown priority: {0}|{1}",parameterName, _params[parameterName]);
                            break;
                    }
                }
            }

            // The lists are built first and assigned together at the end, so each property holds a
            // finished list.
            PriorityHigh = high;
            PriorityMedium = medium;
            PriorityLow = low;
        }
    }
}
