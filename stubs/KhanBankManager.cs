// Stand-in for the Khan Bank service, which can't be reached here: no transaction is ever found.
using Abp.Dependency;
using System.Threading.Tasks;

namespace Bpm.IntegratedServices.KhanBank
{
    public class KhanBankManager : ITransientDependency
    {
        public virtual Task<bool> CheckTransaction(string accountNumber, string description, double amount) => Task.FromResult(false);
    }
}
