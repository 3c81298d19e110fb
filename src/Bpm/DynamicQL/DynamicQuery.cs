using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// A query over resource documents: every rule must hold.
    /// </summary>
    public class DynamicQuery
    {
        public List<QueryRule> Rules { get; set; }
    }

    public class QueryRule
    {
        public string Field { get; set; }
        public QueryCondition Condition { get; set; }
    }

    public class QueryCondition
    {
        public JToken Filter { get; set; }
        public string Type { get; set; }
    }
}
