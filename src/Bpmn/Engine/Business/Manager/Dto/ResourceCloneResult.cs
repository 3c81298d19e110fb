/*
 * Holds the new record's id and tenant, the source's global id, and three output key names built
 * from the resource code.
 */
using System;

namespace Bpmn.Engine.Business.Manager.Dto
{
    public class ResourceCloneResult
    {
        public long ClonedResourceId { get; set; }
        public int? TargetTenantId { get; set; }
        public string OutputKey { get; set; }
        public string CloneTenantOutputKey { get; set; }
        public string ClonedFlagOutputKey { get; set; }
        public Guid? GlobalReferenceId { get; set; }
    }
}
