/*
 * Stores a new record for the current unit of work's tenant. CreateAndGetIdAsync overwrites the
 * entity's TenantId, EntityState and CreatorUserId before inserting, so whatever the caller put in
 * those fields is replaced.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Resource;
using System.Threading.Tasks;

namespace Bpm.Resources
{
    public class ResourceOperationManager : BpmDomainServiceBase, IResourceOperationManager
    {
        private readonly IRepository<DynamicEntity, long> _dynamicEntityRepository;

        public ResourceOperationManager(IRepository<DynamicEntity, long> dynamicEntityRepository)
        {
            _dynamicEntityRepository = dynamicEntityRepository;
        }

        public async Task<long> CreateAndGetIdAsync(DynamicEntity entity, EntityStateEnum entityState, string jsonDefinition, long? userId)
        {
            entity.TenantId = CurrentUnitOfWork.GetTenantId();
            entity.EntityState = entityState;
            entity.CreatorUserId = userId;
            // The repository assigns the id on insert, and it is returned here.
            return await _dynamicEntityRepository.InsertAndGetIdAsync(entity);
        }
    }
}
