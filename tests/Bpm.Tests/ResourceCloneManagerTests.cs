/*
 * Covers IResourceCloneManager, which copies a dynamic resource record from one tenant into
 * another. ResolveSourceResourceId finds the source id in a JSON document, either under
 * "<code>_id" or under an explicit key. CloneAsync loads the source record and picks the resource
 * definition in the target tenant, using the global definition when the tenant has none. It then
 * applies the SetValues assignments to a copy of the document, stores that copy in the target
 * tenant, and reports the output keys built from the resource code. Failure cases are checked for
 * a missing source record, a missing target definition, a null target tenant and invalid
 * SetValues.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using Bpm.Resource;
using Bpm.Workflow.Engine.Business.Manager;
using Bpmn.Engine.Business.Manager.Dto;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Bpm.Tests
{
    public class ResourceCloneManagerTests : BpmTestBase
    {
        /// <summary>
        /// The manager is resolved again on each access rather than cached in a field.
        /// </summary>
        private IResourceCloneManager Manager => IocManager.Resolve<IResourceCloneManager>();

        [Fact]
        public void ResolveSourceResourceId_reads_the_resource_key_or_the_explicit_one()
        {
            var document = JObject.Parse("{ \"crm_order_id\": 12, \"source\": \"34\", \"bad_id\": \"x\" }");

            // The code is trimmed, and the default key is the code plus "_id", so " crm_order "
            // reads crm_order_id = 12.
            Assert.Equal(12L, Manager.ResolveSourceResourceId(" crm_order ", document));
            // The third argument replaces the default key, and the string "34" is parsed as a
            // number.
            Assert.Equal(34L, Manager.ResolveSourceResourceId("crm_order", document, "source"));
            // A value that is not numeric gives null rather than an exception, and so does a
            // missing key.
            Assert.Null(Manager.ResolveSourceResourceId("bad", document));
            Assert.Null(Manager.ResolveSourceResourceId("missing", document));
            // A blank resource code is refused outright.
            Assert.Throws<UserFriendlyException>(() => Manager.ResolveSourceResourceId(" ", document));
        }

        [Fact]
        public async Task CloneAsync_stores_the_changed_copy_in_the_target_tenant()
        {
            var sourceDefinitionId = AddDefinition("crm_order", 1);
            var targetDefinitionId = AddDefinition("crm_order", 2);
            // The global definition matters only for the tenant-3 clone at the end of this test.
            AddDefinition("crm_order", null, isGlobal: true);
            var sourceId = AddRecord(sourceDefinitionId, 1, "{ \"title\": \"A\", \"amount\": 5 }");

            // Three assignments are given: a quoted literal, a dotted path filled from the
            // "customer" entry of ConditionKeyPairValue, and a bare number.
            var result = await Manager.CloneAsync(Input(sourceId, 2,
                "title = 'B'\nowner.name = @customer.name\nqty = 4"));

            Assert.Equal(2, result.TargetTenantId);
            // Each output key is the resource code plus a fixed suffix: "_clone_id",
            // "_cloneTenantId" and "_cloned".
            Assert.Equal("crm_order_clone_id", result.OutputKey);
            Assert.Equal("crm_order_cloneTenantId", result.CloneTenantOutputKey);
            Assert.Equal("crm_order_cloned", result.ClonedFlagOutputKey);

            var records = IocManager.Resolve<IRepository<DynamicEntity, long>>();
            var clone = WithUnitOfWork(2, () => records.Get(result.ClonedResourceId));
            Assert.Equal(2, clone.TenantId);
            Assert.Equal(targetDefinitionId, clone.DynamicEntityDefinitionId);
            Assert.Equal(EntityStateEnum.Save, clone.EntityState);
            Assert.Equal(sourceId, clone.SourceEntityId);
            Assert.Equal(1L, clone.SourceTenantId);
            // The creator is the UserId of 3 from Input, not anyone from the source record.
            Assert.Equal(3L, clone.CreatorUserId);
            // Untouched fields such as amount carry over, title is replaced, "owner.name" creates
            // a nested object, and qty is stored as a number rather than as a string.
            Assert.True(JToken.DeepEquals(
                JObject.Parse("{ \"title\": \"B\", \"amount\": 5, \"owner\": { \"name\": \"Bat\" }, \"qty\": 4 }"),
                clone.Document));
            // The source record keeps its original title, so the clone works on a copy of the
            // document.
            Assert.Equal("A", (string)WithUnitOfWork(1, () => records.Get(sourceId)).Document["title"]);

            // Tenant 3 has no definition of its own: the global one takes the clone.
            var globalClone = await Manager.CloneAsync(Input(sourceId, 3, null));
            Assert.Equal(3, WithUnitOfWork(3, () => records.Get(globalClone.ClonedResourceId)).TenantId);
        }

        [Fact]
        public async Task CloneAsync_refuses_a_missing_source_definition_or_tenant_and_bad_SetValues()
        {
            var sourceId = AddRecord(AddDefinition("crm_order", 1), 1, "{ \"title\": \"A\" }");
            AddDefinition("crm_order", 2);

            // Adding 100 to the only record's id gives an id that does not exist.
            var missingSource = await Assert.ThrowsAsync<UserFriendlyException>(() => Manager.CloneAsync(Input(sourceId + 100, 2, null)));
            Assert.Contains("was not found", missingSource.Message);
            // Unlike the previous test, no global definition exists here, so tenant 4 has nothing
            // to fall back to.
            var missingDefinition = await Assert.ThrowsAsync<UserFriendlyException>(() => Manager.CloneAsync(Input(sourceId, 4, null)));
            Assert.Contains("definition 'crm_order' was not found in tenant '4'", missingDefinition.Message);
            await Assert.ThrowsAsync<UserFriendlyException>(() => Manager.CloneAsync(Input(sourceId, null, null)));
            // SetValues is checked before anything is stored, and only "=" is accepted as an
            // operator.
            var badSetValues = await Assert.ThrowsAsync<UserFriendlyException>(() => Manager.CloneAsync(Input(sourceId, 2, "title += 1")));
            Assert.Contains("operator '+=' is not allowed", badSetValues.Message);
        }

        private static ResourceCloneInput Input(long sourceId, int? targetTenantId, string setValues) => new ResourceCloneInput
        {
            ResourceCode = "crm_order",
            SourceResourceId = sourceId,
            SourceTenantId = 1,
            TargetTenantId = targetTenantId,
            UserId = 3,
            SetValues = setValues,
            ConditionKeyPairValue = new Dictionary<string, JToken> { ["customer"] = JObject.Parse("{ \"name\": \"Bat\" }") }
        };
    }
}
