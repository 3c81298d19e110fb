/*
 * Checks IntegratedServiceExecutor.Execute against stored process variables. Each case builds
 * DelegateServices for activity "pay" of runner tenant 1 under its own process instance id, seeds
 * the payment variables, runs Execute, and reads back PaymentStatus and the conditions set. The
 * paid cases come from a seeded PaidInvoiceId process variable and from PaidKhanBank.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using Bpm.IntegratedServices.KhanBank;
using Bpm.Workflow;
using Bpm.Workflow.Engine.Delegate;
using Bpmn.Engine.Core.Pattern.OtherNodes;
using Castle.MicroKernel.Registration;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Bpm.Tests
{
    public class IntegratedServiceExecutorTests : BpmTestBase
    {
        /// <summary>
        /// A bank that finds every transaction, registered by the tests alone.
        /// </summary>
        private class PaidKhanBank : KhanBankManager
        {
            /// <summary>
            /// Always reports the transaction as found, so the bank check succeeds.
            /// </summary>
            public override Task<bool> CheckTransaction(string accountNumber, string description, double amount) => Task.FromResult(true);
        }

        /// <summary>
        /// Saves PaymentRequired "true", the payment type and the invoice id as variables of
        /// activity "pay". Each test uses distinct instance ids because the repository is shared
        /// within the container.
        /// </summary>
        private DelegateService Activity(long processInstanceId, string paymentType, string invoiceId, string conditions = "{}")
        {
            var service = new DelegateService(IocManager, processInstanceId, "pay", 1, JObject.Parse(conditions));
            service.SaveActivityVariable(service.ActivityGuid, string.Empty, ProcessVariableKeys.PaymentRequired, "true");
            service.SaveActivityVariable(service.ActivityGuid, string.Empty, ProcessVariableKeys.PaymentType, paymentType);
            service.SaveActivityVariable(service.ActivityGuid, string.Empty, ProcessVariableKeys.InvoiceId, invoiceId);
            return service;
        }

        [Fact]
        public void Execute_records_a_payment_found_by_QPay_or_the_bank()
        {
            // With no payment variables stored, Execute is expected to leave the conditions empty.
            var notRequired = new DelegateService(IocManager, 1, "pay", 1, new JObject());
            IntegratedServiceExecutor.Execute(notRequired);
            Assert.Empty(notRequired.GetConditionKeyValuePairs());

            var byQpay = Activity(2, "Qpay", "INV2");
            // The variable has a null ActivityGuid, which is where GetPaidInvoiceId reads it. Its
            // value matches the activity's invoice id.
            WithUnitOfWork(null, () => IocManager.Resolve<IRepository<ProcessVariable, long>>().Insert(new ProcessVariable
            {
                ProcessInstanceId = 2,
                VariableType = ProcessVariableType.Process,
                Name = ProcessVariableKeys.PaidInvoiceId,
                Value = "INV2"
            }));
            IntegratedServiceExecutor.Execute(byQpay);
            Assert.Equal("true", byQpay.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentStatus));
            Assert.Equal("Qpay", (string)byQpay.GetConditionKeyValuePairs()["is_payment_type"]);
            Assert.Equal("INV2", (string)byQpay.GetConditionKeyValuePairs()["qpayInvoiceId"]);

            // IsDefault makes PaidKhanBank the component resolved for KhanBankManager in this
            // test's container only.
            IocManager.IocContainer.Register(Component.For<KhanBankManager>().ImplementedBy<PaidKhanBank>().IsDefault().LifestyleTransient());
            // No PaidInvoiceId is stored for instance 3, so the case depends on the invoice result
            // in the conditions and the expected payment type is "KhanBank".
            var byBank = Activity(3, "Qpay", "INV3",
                "{ \"QPayInvoiceResult\": { \"amount\": \"12500\", \"transactionDesciption\": \"INV3\", \"bankAccounts\": [ { \"account_number\": \"100\" } ] } }");
            IntegratedServiceExecutor.Execute(byBank);
            Assert.Equal("true", byBank.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentStatus));
            Assert.Equal("KhanBank", (string)byBank.GetConditionKeyValuePairs()["is_payment_type"]);
        }

        [Fact]
        public void Execute_stops_an_unpaid_or_unknown_payment_until_it_is_recorded()
        {
            var unpaid = Activity(4, "Qpay", "INV4");
            // An unpaid invoice should throw a message ending in its id and store no status.
            var error = Assert.Throws<UserFriendlyException>(() => IntegratedServiceExecutor.Execute(unpaid));
            Assert.EndsWith("INV4", error.Message);
            Assert.Null(unpaid.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentStatus));

            var unknown = Activity(5, "Cash", "INV5");
            Assert.Equal("Invalid payment type.", Assert.Throws<UserFriendlyException>(() => IntegratedServiceExecutor.Execute(unknown)).Message);
            // The numeric text "7", which names no PaymentType value, must be rejected the same
            // way as "Cash".
            var undefinedNumber = Activity(6, "7", "INV6");
            Assert.Equal("Invalid payment type.", Assert.Throws<UserFriendlyException>(() => IntegratedServiceExecutor.Execute(undefinedNumber)).Message);

            // A later run of the same activity sees the stored status and asks no provider.
            unpaid.SaveActivityVariable(unpaid.ActivityGuid, string.Empty, ProcessVariableKeys.PaymentStatus, "true");
            // A new DelegateService for instance 4 reads the status saved above, and the test
            // passes only if Execute does not throw.
            IntegratedServiceExecutor.Execute(new DelegateService(IocManager, 4, "pay", 1, new JObject()));
        }
    }
}
