/*
 * Carries what CloneAsync needs: a resource code, a positive source id and a positive target
 * tenant are required. Source tenant, user, reference id, and optional value edits with their
 * condition pairs are passed through.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bpmn.Engine.Business.Manager.Dto
{
    public class ResourceCloneInput
    {
        public string ResourceCode { get; set; }
        public long SourceResourceId { get; set; }
        public int? SourceTenantId { get; set; }
        public int? TargetTenantId { get; set; }
        public long? UserId { get; set; }
        public string UserName { get; set; }
        public string CorrelationId { get; set; }
        public long? ReferenceId { get; set; }
        public string SetValues { get; set; }
        public IDictionary<string, JToken> ConditionKeyPairValue { get; set; }
    }
}
