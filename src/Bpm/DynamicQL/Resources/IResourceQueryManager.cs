using Abp.Application.Services.Dto;
using Abp.Domain.Services;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    public interface IResourceQueryManager : IDomainService
    {
        /// <summary>
        /// The current tenant's records of the definition named by Key that the query's rules
        /// match, each row holding the record's document under that key.
        /// </summary>
        Task<PagedResultDto<JObject>> Resources(ResourceQueryInput input);
    }
}
