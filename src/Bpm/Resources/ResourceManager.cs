/*
 * Looks up one resource record by id, only within the tenant of the current unit of work. A record
 * with that id in another tenant yields null.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Resource;
using System.Threading.Tasks;

namespace Bpm.Resources
{
    public class ResourceManager : BpmDomainServiceBase, IResourceManager
    {
        private readonly IRepository<DynamicEntity, long> _dynamicEntityRepository;

        public ResourceManager(IRepository<DynamicEntity, long> dynamicEntityRepository)
        {
            _dynamicEntityRepository = dynamicEntityRepository;
        }

        public async Task<DynamicEntity> FindByIdAsync(long id)
        {
            // The tenant comes from the current unit of work, so this must run inside one.
            var tenantId = CurrentUnitOfWork.GetTenantId();
            return await _dynamicEntityRepository.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
        }
    }
}
