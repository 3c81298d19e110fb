using Abp.Domain.Services;
using Bpm.Resource;
using System.Threading.Tasks;

namespace Bpm.Resources
{
    public interface IResourceOperationManager : IDomainService
    {
        /// <summary>
        /// Stores the record in the current tenant with that state, for that user, and returns its new id.
        /// </summary>
        Task<long> CreateAndGetIdAsync(DynamicEntity entity, EntityStateEnum entityState, string jsonDefinition, long? userId);
    }
}
