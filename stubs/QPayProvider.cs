// Stand-in for the QPay payment service, which can't be reached here: every invoice is unpaid.
using Abp.Dependency;
using System.Threading.Tasks;

namespace Bpm.IntegratedServices.QPay
{
    public class QPayProvider : IQPayProvider, ITransientDependency
    {
        public Task<bool> IsInvoicePaidAsync(string invoiceId) => Task.FromResult(false);
    }
}
