/*
 * Every step but the clone call runs in its own unit of work. The seeding unit completes before
 * CloneAsync, so its records are stored by then. The read-back sets tenant 2 because
 * ResourceManager returns only records of the current unit of work's tenant.
 */
using Abp;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Workflow.Engine.Business.Manager;
using Bpmn.Engine.Business.Manager.Dto;
using Castle.Core.Logging;
using Castle.Facilities.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

// Boots the engine, seeds a resource definition and a record in tenant 1, clones the record
// into tenant 2 with SetValues, and prints the clone.
using var bootstrapper = AbpBootstrapper.Create<BpmModule>();
// The logging facility lets components that take an ILogger resolve, and NullLogFactory gives them
// loggers that discard their output.
bootstrapper.IocManager.IocContainer.AddFacility<LoggingFacility>(f => f.LogUsing<NullLogFactory>());
// Initialize runs the modules, which register the services and repositories, so it must come
// before any Resolve.
bootstrapper.Initialize();

var ioc = bootstrapper.IocManager;
var unitOfWorkManager = ioc.Resolve<IUnitOfWorkManager>();

long sourceId;
using (var unitOfWork = unitOfWorkManager.Begin())
{
    var definitionId = ioc.Resolve<IRepository<DynamicEntityDefinition>>().InsertAndGetId(
        new DynamicEntityDefinition { Key = "crm_order", IsGlobal = true, JsonDefinition = "{}" });
    sourceId = ioc.Resolve<IRepository<DynamicEntity, long>>().InsertAndGetId(new DynamicEntity
    {
        TenantId = 1,
        DynamicEntityDefinitionId = definitionId,
        Document = JObject.Parse("{ \"title\": \"Order 1\", \"amount\": 120 }")
    });
    unitOfWork.Complete();
}

// Read as JsonCrudParser reads SetValues, the first line sets title to the text without its
// quotes. The second walks the customer condition's name, giving customer the value "Bat".
var result = await ioc.Resolve<IResourceCloneManager>().CloneAsync(new ResourceCloneInput
{
    ResourceCode = "crm_order",
    SourceResourceId = sourceId,
    SourceTenantId = 1,
    TargetTenantId = 2,
    SetValues = "title = 'Order 1 (copy)'\ncustomer = @customer.name",
    ConditionKeyPairValue = new Dictionary<string, JToken> { ["customer"] = JObject.Parse("{ \"name\": \"Bat\" }") }
});

using (var unitOfWork = unitOfWorkManager.Begin())
using (unitOfWorkManager.Current.SetTenantId(2))
{
    var clone = await ioc.Resolve<IResourceManager>().FindByIdAsync(result.ClonedResourceId);
    Console.WriteLine($"{result.OutputKey} = {result.ClonedResourceId}");
    Console.WriteLine(clone.Document);
    unitOfWork.Complete();
}
