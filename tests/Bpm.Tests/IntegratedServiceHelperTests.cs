/*
 * Exercises three IntegratedServiceHelper methods against a DelegateService whose conditions JSON
 * stands in for process data. GetQpayMerchant is checked for choosing a tenant's merchant and bank
 * accounts, and for falling back to rows stored with a null tenant when the tenant has none.
 * ParsePaymentReceiverTenantId and CalculateTotalAmount are checked for resolving "{key}"
 * templates against the conditions, including the fallbacks for unknown and empty templates.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using Bpm.Resource;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Bpm.Workflow.IntegratedServices;
using Bpmn.Engine.Utility;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace Bpm.Tests
{
    public class IntegratedServiceHelperTests : BpmTestBase
    {
        /// <summary>
        /// The conditions string becomes the JSON that "{key}" and "{a.b}" templates resolve
        /// against; for example, "{target.tenant}" below reads 8 from it.
        /// </summary>
        private DelegateService Service(int? runnerTenantId, string conditions) =>
            new DelegateService(IocManager, 1, "activity", runnerTenantId, JObject.Parse(conditions));

        [Fact]
        public void GetQpayMerchant_takes_the_tenants_accounts_then_falls_back_to_the_host()
        {
            var merchants = AddDefinition("is_qpay_merchant", null, isGlobal: true);
            var accounts = AddDefinition("fina_bank_account", null, isGlobal: true);
            AddRecord(merchants, 1, "{ \"qpay_id\": \"M1\" }");
            var hostMerchant = AddRecord(merchants, null, "{ \"qpay_id\": \"HOST\" }");
            // Tenant 1 has three accounts: 100 (default module, QPay, MNT), 200 (shop module,
            // QPay, USD) and 300 (default module, no QPay). The null-tenant row 400 acts as the
            // host account.
            AddRecord(accounts, 1, Account("100", "default", true, "MNT"));
            AddRecord(accounts, 1, Account("200", "shop", true, "USD"));
            AddRecord(accounts, 1, Account("300", "default", false, "MNT"));
            AddRecord(accounts, null, Account("400", "default", true, "MNT"));

            string[] Numbers(int? tenantId, string conditions, out string merchantId)
            {
                // The same tenant id is passed both to the helper and as the runner tenant, so
                // each call reads one tenant's view.
                var request = WithUnitOfWork(null, () => IntegratedServiceHelper.GetQpayMerchant(tenantId, Service(tenantId, conditions)));
                merchantId = request.MerchantId;
                return request.BankAccounts.Select(x => x.AccountNumber).ToArray();
            }

            // With no invoice_module_code, only the QPay-connected "default" account comes back;
            // 300 is dropped because qpayConnection is false.
            Assert.Equal(new[] { "100" }, Numbers(1, "{}", out var merchantId));
            Assert.Equal("M1", merchantId);
            // The module code picks 200 even though its currency is USD, so currency does not
            // filter the selection here.
            Assert.Equal(new[] { "200" }, Numbers(1, "{ \"invoice_module_code\": \"shop\" }", out _));
            // A module code that matches nothing widens the result to every QPay-connected account
            // of the tenant, in the order they were added.
            Assert.Equal(new[] { "100", "200" }, Numbers(1, "{ \"invoice_module_code\": \"none\" }", out _));
            // Tenant 2 owns no rows, so both the merchant and the account come from the
            // null-tenant rows.
            Assert.Equal(new[] { "400" }, Numbers(2, "{}", out merchantId));
            Assert.Equal("HOST", merchantId);

            // The delegate returns 0 only because WithUnitOfWork takes a value-returning function.
            WithUnitOfWork(null, () => { IocManager.Resolve<IRepository<DynamicEntity, long>>().Delete(hostMerchant); return 0; });
            // With neither a tenant merchant nor a host merchant, the lookup must fail with a
            // user-facing error rather than return an empty request.
            Assert.Throws<UserFriendlyException>(() => Numbers(2, "{}", out _));
        }

        [Fact]
        public void ParsePaymentReceiverTenantId_follows_the_recipient_setting()
        {
            var service = Service(5, "{ \"target\": { \"tenant\": 8 } }");
            int? Parse(PaymentRecipient recipient, string tenantId) => IntegratedServiceHelper.ParsePaymentReceiverTenantId(
                new ServiceEntity { PaymentRecipient = recipient, PaymentRecipientTenantId = tenantId }, service);

            // RunnerTenant ignores the configured id and uses the service's runner tenant, 5.
            Assert.Equal(5, Parse(PaymentRecipient.RunnerTenant, "7"));
            Assert.Null(Parse(PaymentRecipient.Host, "7"));
            Assert.Equal(7, Parse(PaymentRecipient.UserInputTenantId, "7"));
            // A "{path}" template is looked up in the conditions and resolves to 8.
            Assert.Equal(8, Parse(PaymentRecipient.UserInputTenantId, "{target.tenant}"));
            // An unresolvable template falls back to the runner tenant, 5, instead of failing.
            Assert.Equal(5, Parse(PaymentRecipient.UserInputTenantId, "{unknown}"));
        }

        [Fact]
        public void CalculateTotalAmount_multiplies_the_resolved_templates()
        {
            var service = Service(1, "{ \"price\": 12.50, \"qty\": \"3\" }");

            // The numeric 12.50 and the string "3" are both read as decimals, so 12.50 × 3 =
            // 37.50.
            Assert.Equal(37.50m, IntegratedServiceHelper.CalculateTotalAmount(
                new ServiceEntity { PaymentUnitAmount = "{price}", PaymentQuantity = "{qty}" }, service));
            // An empty quantity behaves as 1, leaving just the unit amount.
            Assert.Equal(12.50m, IntegratedServiceHelper.CalculateTotalAmount(
                new ServiceEntity { PaymentUnitAmount = "{price}", PaymentQuantity = "" }, service));
        }

        private static string Account(string number, string moduleCode, bool qpayConnection, string currency) => new JObject
        {
            ["number"] = number,
            ["bank"] = "050000",
            ["name"] = "Account " + number,
            ["currency"] = currency,
            ["ibanAcctNo"] = "MN" + number,
            ["moduleCode"] = moduleCode,
            ["qpayConnection"] = qpayConnection
        }.ToString();
    }
}
