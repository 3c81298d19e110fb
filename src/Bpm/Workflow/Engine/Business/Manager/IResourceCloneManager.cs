/*
 * Declares the domain service contract for copying a stored dynamic resource into another tenant,
 * plus helpers that derive the document key holding a source id and read that id from a JSON
 * document.
 */
using Abp.Dependency;
using Abp.Domain.Services;
using Bpmn.Engine.Business.Manager.Dto;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bpm.Workflow.Engine.Business.Manager
{
    public interface IResourceCloneManager : IDomainService, ITransientDependency
    {
        string BuildSourceResourceIdKey(string resourceCode, string cloneSourceKey = null);
        long? ResolveSourceResourceId(string resourceCode, IDictionary<string, JToken> document, string cloneSourceKey = null);
        /// <summary>
        /// Clone
        /// </summary>
        Task<ResourceCloneResult> CloneAsync(ResourceCloneInput input);
    }
}
