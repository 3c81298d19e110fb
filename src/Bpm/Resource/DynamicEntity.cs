/*
 * Defines a resource record: its tenant, its definition, its JSON document and its save state. It
 * also has fields for a source tenant and source entity, a global resource id, and clone flags.
 * EntityStateEnum has the single value Save.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Newtonsoft.Json.Linq;
using System;

namespace Bpm.Resource
{
    public enum EntityStateEnum
    {
        Save
    }

    /// <summary>
    /// A resource record: a JSON document of a resource definition.
    /// </summary>
    public class DynamicEntity : CreationAuditedEntity<long>, IMayHaveTenant
    {
        /// <summary>
        /// Through IMayHaveTenant, a null TenantId marks a host record.
        /// </summary>
        public int? TenantId { get; set; }
        public int DynamicEntityDefinitionId { get; set; }
        public JObject Document { get; set; }
        public long? ReferenceId { get; set; }
        public EntityStateEnum EntityState { get; set; }
        public Guid? GlobalResourceId { get; set; }
        public bool IsGlobalClone { get; set; }
        public long? SourceTenantId { get; set; }
        public long? SourceEntityId { get; set; }
        public bool IsReadOnlyClone { get; set; }
    }
}
