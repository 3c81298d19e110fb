/*
 * Copies one stored dynamic resource into a target tenant as a new record. CloneAsync validates
 * the input, then, inside one unit of work, loads the source entity under the source tenant and
 * finds the resource definition under the target tenant. It copies the JSON document, optionally
 * applies requested value changes, and creates the entity through the operation manager. The
 * helper methods let a caller read the source id from a workflow document before building the
 * clone input.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.UI;
using Bpm;
using Bpm.DynamicQL.Resources;
using Bpm.Npgsql;
using Bpm.Resource;
using Bpm.Resources;
using Bpmn.Engine.Business.Manager.Dto;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bpm.Workflow.Engine.Business.Manager
{
    public class ResourceCloneManager : BpmDomainServiceBase, IResourceCloneManager
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<DynamicEntityDefinition> _dynamicEntityDefinitionRepository;
        private readonly IResourceManager _resourceManager;
        private readonly IResourceOperationManager _resourceOperationManager;
        private readonly IAbpSession _abpSession;
        private readonly ILogger _logger;

        public ResourceCloneManager(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<DynamicEntityDefinition> dynamicEntityDefinitionRepository,
            IResourceManager resourceManager,
            IResourceOperationManager resourceOperationManager,
            IAbpSession abpSession,
            ILogger logger)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _dynamicEntityDefinitionRepository = dynamicEntityDefinitionRepository;
            _resourceManager = resourceManager;
            _resourceOperationManager = resourceOperationManager;
            _abpSession = abpSession;
            _logger = logger;
        }

        /// <summary>
        /// A non-blank clone source key is used as given, only trimmed. Otherwise the key is the
        /// trimmed resource code plus "_id", so " order " becomes "order_id".
        /// </summary>
        public string BuildSourceResourceIdKey(string resourceCode, string cloneSourceKey = null)
        {
            if (!string.IsNullOrWhiteSpace(cloneSourceKey))
                return cloneSourceKey.Trim();

            if (string.IsNullOrWhiteSpace(resourceCode))
                throw new UserFriendlyException("ResourceCode is required to resolve clone source key.");

            return $"{resourceCode.Trim()}_id";
        }

        public long? ResolveSourceResourceId(string resourceCode, IDictionary<string, JToken> document, string cloneSourceKey = null)
        {
            // The key is resolved first, so a blank resource code with no override throws here
            // instead of returning null.
            var key = BuildSourceResourceIdKey(resourceCode, cloneSourceKey);
            var token = JsonLookup.GetValueForKey(key, document);

            // A missing key and an explicit JSON null both mean there is no source id.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token.Type == JTokenType.Integer)
                return token.Value<long>();

            // Other token types fall back to parsing their text. A string "42" gives 42, while
            // "abc" or a number outside the long range gives null instead of throwing.
            return long.TryParse(token.ToString(), out var parsed) ? parsed : null;
        }

        public async Task<ResourceCloneResult> CloneAsync(ResourceCloneInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            if (string.IsNullOrWhiteSpace(input.ResourceCode))
                throw new UserFriendlyException("ResourceCode is required.");

            // These checks run before any unit of work starts, so bad input fails without a
            // database call. The source tenant is not checked and may be null.
            if (input.SourceResourceId <= 0)
                throw new UserFriendlyException("SourceResourceId must be greater than zero.");

            if (!input.TargetTenantId.HasValue || input.TargetTenantId.Value <= 0)
                throw new UserFriendlyException("TargetTenantId must be resolved before cloning.");

            // The source read and the target write share this one unit of work. Tenant switching
            // is done with nested scopes inside it.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var sourceTenantId = input.SourceTenantId;
                var targetTenantId = input.TargetTenantId.Value;

                DynamicEntity sourceEntity;
                // Session and tenant both point at the source tenant while reading, so
                // FindByIdAsync looks in that tenant's rows. These scopes close before the target
                // tenant is entered, and the loaded entity is kept for later use.
                using (_abpSession.Use(sourceTenantId, input.UserId))
                using (_unitOfWorkManager.Current.SetTenantId(sourceTenantId))
                {
                    sourceEntity = await _resourceManager.FindByIdAsync(input.SourceResourceId);
                    if (sourceEntity == null)
                        throw new UserFriendlyException(
                            $"Source resource '{input.SourceResourceId}' was not found for '{input.ResourceCode}' in tenant '{sourceTenantId}'.");
                }

                DynamicEntityDefinition targetDefinition;
                using (_abpSession.Use(targetTenantId, input.UserId))
                using (_unitOfWorkManager.Current.SetTenantId(targetTenantId))
                {
                    // With the MayHaveTenant filter off, the query is not limited by the current
                    // tenant. The predicate itself therefore restricts matches to the target
                    // tenant's own definition or a global one.
                    using (_unitOfWorkManager.Current.DisableFilter("MayHaveTenant"))
                    {
                        targetDefinition = await _dynamicEntityDefinitionRepository.FirstOrDefaultAsync(x =>
                            x.Key == input.ResourceCode && (x.TenantId == targetTenantId || x.IsGlobal));
                    }

                    if (targetDefinition == null)
                        throw new UserFriendlyException(
                            $"Resource definition '{input.ResourceCode}' was not found in tenant '{targetTenantId}'.");

                    // A deep copy is edited, so later changes do not reach the source entity's
                    // document. A null source document becomes an empty object.
                    var cloneDocument = sourceEntity.Document == null
                        ? new JObject()
                        : JObject.FromObject(sourceEntity.Document.DeepClone());

                    // Value changes are applied only when SetValues has text. They use the target
                    // definition and the condition pairs, and the parser's result replaces the
                    // copy.
                    if (!string.IsNullOrWhiteSpace(input.SetValues))
                    {
                        cloneDocument = JsonCrudParser.JsonbUpdating(
                            input.SetValues,
                            cloneDocument,
                            input.ConditionKeyPairValue,
                            targetDefinition.JsonDefinition,
                            _logger);
                    }

                    var cloneEntity = new DynamicEntity
                    {
                        DynamicEntityDefinitionId = targetDefinition.Id,
                        Document = cloneDocument,
                        ReferenceId = input.ReferenceId,
                        EntityState = EntityStateEnum.Save,
                        GlobalResourceId = sourceEntity.GlobalResourceId,
                        IsGlobalClone = (sourceTenantId != targetTenantId) && sourceEntity.GlobalResourceId.HasValue,
                        SourceTenantId = sourceTenantId,
                        SourceEntityId = sourceEntity.Id,
                        IsReadOnlyClone = false
                    };

                    // Creation runs under the target tenant scope with the input's user id, and
                    // the new id goes into the result.
                    var clonedId = await _resourceOperationManager.CreateAndGetIdAsync(
                        cloneEntity,
                        EntityStateEnum.Save,
                        targetDefinition.JsonDefinition,
                        input.UserId);

                    return new ResourceCloneResult
                    {
                        ClonedResourceId = clonedId,
                        TargetTenantId = targetTenantId,
                        OutputKey = $"{input.ResourceCode}_clone_id",
                        CloneTenantOutputKey = $"{input.ResourceCode}_cloneTenantId",
                        ClonedFlagOutputKey = $"{input.ResourceCode}_cloned",
                        GlobalReferenceId = sourceEntity.GlobalResourceId
                    };
                }
            });
        }
    }
}
