using Abp.Domain.Repositories;
using Abp.MemoryDb;
using Abp.MemoryDb.Repositories;
using Abp.Modules;
using Castle.MicroKernel.Registration;

namespace Bpm
{
    /// <summary>
    /// The engine's module: registers its services by convention, on the memory store (see README).
    /// </summary>
    [DependsOn(typeof(AbpMemoryDbModule))]
    public class BpmModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmModule).Assembly);

            // Singletons: a memory repository numbers new records itself, so one per entity type.
            IocManager.IocContainer.Register(
                Component.For(typeof(IRepository<>)).ImplementedBy(typeof(MemoryRepository<>)).LifestyleSingleton(),
                Component.For(typeof(IRepository<,>)).ImplementedBy(typeof(MemoryRepository<,>)).LifestyleSingleton());
        }
    }
}
