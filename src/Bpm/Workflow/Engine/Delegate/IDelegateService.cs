using Abp.Dependency;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bpm.Workflow.Engine.Delegate
{
    /// <summary>
    /// What an activity of a running process instance sees of the engine.
    /// </summary>
    public interface IDelegateService
    {
        string ActivityGuid { get; }
        int? RunnerTenantId { get; }
        IIocResolver GetResolver();
        string GetVariable(ProcessVariableType variableType, string name);
        void SaveActivityVariable(string activityGuid, string activityName, string name, string value);
        string GetPaidInvoiceId();
        void SetCondition(string key, JToken value);
        IDictionary<string, JToken> GetConditionKeyValuePairs();
    }
}
