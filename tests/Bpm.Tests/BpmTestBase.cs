/*
 * Gives each test its own booted engine with a fresh IocManager, so the singleton memory
 * repositories and any registrations a test adds stay with that test. Dispose shuts that container
 * down. WithUnitOfWork runs an action in a completed unit of work under a chosen tenant, and the
 * Add helpers seed definitions and records through it, returning their new ids.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Resource;
using Castle.Core.Logging;
using Castle.Facilities.Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Bpm.Tests
{
    /// <summary>
    /// Boots the engine's module as a host does, on a container of its own.
    /// </summary>
    public abstract class BpmTestBase : IDisposable
    {
        private readonly AbpBootstrapper _bootstrapper;

        protected BpmTestBase()
        {
            // A new IocManager keeps the default shared container out of use, so each test starts
            // with empty repositories.
            _bootstrapper = AbpBootstrapper.Create<BpmModule>(options => options.IocManager = new IocManager());
            _bootstrapper.IocManager.IocContainer.AddFacility<LoggingFacility>(f => f.LogUsing<NullLogFactory>());
            _bootstrapper.Initialize();
        }

        protected IIocManager IocManager => _bootstrapper.IocManager;

        /// <summary>
        /// SetTenantId must come after Begin, because Current exists only once a unit of work has
        /// begun. Disposing its scope restores the previous tenant, and a null tenantId means the
        /// host.
        /// </summary>
        protected T WithUnitOfWork<T>(int? tenantId, Func<T> action)
        {
            var unitOfWorkManager = IocManager.Resolve<IUnitOfWorkManager>();
            using (var unitOfWork = unitOfWorkManager.Begin())
            using (unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var result = action();
                unitOfWork.Complete();
                return result;
            }
        }

        protected int AddDefinition(string key, int? tenantId, bool isGlobal = false)
        {
            return WithUnitOfWork(tenantId, () => IocManager.Resolve<IRepository<DynamicEntityDefinition>>()
                .InsertAndGetId(new DynamicEntityDefinition { Key = key, TenantId = tenantId, IsGlobal = isGlobal }));
        }

        /// <summary>
        /// The record gets the given tenant, so ResourceManager and ResourceQueryManager find it
        /// only when the read runs under that tenant.
        /// </summary>
        protected long AddRecord(int definitionId, int? tenantId, string document)
        {
            return WithUnitOfWork(tenantId, () => IocManager.Resolve<IRepository<DynamicEntity, long>>()
                .InsertAndGetId(new DynamicEntity
                {
                    DynamicEntityDefinitionId = definitionId,
                    TenantId = tenantId,
                    Document = JObject.Parse(document)
                }));
        }

        public void Dispose() => _bootstrapper.Dispose();
    }
}
