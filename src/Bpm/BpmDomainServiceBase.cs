using Abp.Domain.Services;

namespace Bpm
{
    /// <summary>
    /// Base of the engine's domain services.
    /// </summary>
    public abstract class BpmDomainServiceBase : DomainService
    {
    }
}
