/*
 * Lists the current tenant's records of one resource key that pass every query rule. It first
 * collects the ids of the definitions with that key that are the tenant's own or global. It then
 * loads the tenant's records of those definitions, filters them in memory with Matches, and wraps
 * each document under the key. The total count is the number of matching rows, with no paging
 * applied.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Bpm.Resource;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    public class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager
    {
        private readonly IRepository<DynamicEntityDefinition> _dynamicEntityDefinitionRepository;
        private readonly IRepository<DynamicEntity, long> _dynamicEntityRepository;

        public ResourceQueryManager(
            IRepository<DynamicEntityDefinition> dynamicEntityDefinitionRepository,
            IRepository<DynamicEntity, long> dynamicEntityRepository)
        {
            _dynamicEntityDefinitionRepository = dynamicEntityDefinitionRepository;
            _dynamicEntityRepository = dynamicEntityRepository;
        }

        public async Task<PagedResultDto<JObject>> Resources(ResourceQueryInput input)
        {
            var tenantId = CurrentUnitOfWork.GetTenantId();
            var definitions = await _dynamicEntityDefinitionRepository.GetAllListAsync(x =>
                x.Key == input.Key && (x.TenantId == tenantId || x.IsGlobal));
            var definitionIds = definitions.Select(x => x.Id).ToList();
            // A null Query or Rules list means no rules, and All over an empty list is true, so
            // every record of the definitions is returned.
            var rules = input.Query?.Rules ?? new List<QueryRule>();

            var records = await _dynamicEntityRepository.GetAllListAsync(x =>
                x.TenantId == tenantId && definitionIds.Contains(x.DynamicEntityDefinitionId));
            var rows = records
                .Where(x => rules.All(rule => Matches(rule, x.Document)))
                .Select(x => new JObject { [input.Key] = x.Document?.DeepClone() })
                .ToList();

            return new PagedResultDto<JObject>(rows.Count, rows);
        }

        private static bool Matches(QueryRule rule, JObject document)
        {
            var value = JsonLookup.GetValueForKey(rule.Field, document);
            // Only "equal" is handled. For example, Field "customer.name" with Filter "Bat"
            // matches {"customer":{"name":"Bat"}}. Any other type, or a null Condition, throws.
            switch (rule.Condition?.Type)
            {
                case "equal":
                    return JToken.DeepEquals(value, rule.Condition.Filter);
                default:
                    throw new UserFriendlyException($"Query condition '{rule.Condition?.Type}' is not supported.");
            }
        }
    }
}
