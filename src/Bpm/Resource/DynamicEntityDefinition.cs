using Abp.Domain.Entities;

namespace Bpm.Resource
{
    /// <summary>
    /// A resource definition: the key and JSON definition of a kind of record, of one tenant or global.
    /// </summary>
    public class DynamicEntityDefinition : Entity, IMayHaveTenant
    {
        public string Key { get; set; }
        public int? TenantId { get; set; }
        public bool IsGlobal { get; set; }
        public string JsonDefinition { get; set; }
    }
}
