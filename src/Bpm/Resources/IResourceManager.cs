using Abp.Domain.Services;
using Bpm.Resource;
using System.Threading.Tasks;

namespace Bpm.Resources
{
    public interface IResourceManager : IDomainService
    {
        /// <summary>
        /// The record with that id in the current tenant, or null.
        /// </summary>
        Task<DynamicEntity> FindByIdAsync(long id);
    }
}
