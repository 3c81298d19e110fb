/*
 * Builds the QPay data a workflow service task needs: the merchant invoice request, the tenant
 * that receives the payment, and the total amount to charge. GetQpayMerchant runs a tenant-scoped
 * lookup through TryGetQpayMerchant, which reads the merchant id from the is_qpay_merchant
 * resource and the bank accounts from fina_bank_account, and falls back to the host scope when the
 * tenant has none. The other two methods pass service fields through
 * ConvertHelper.ReplaceCurlyBracketsRegex with the delegate service's condition key-value pairs
 * before parsing them.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.UI;
using Bpm.DynamicQL;
using Bpm.DynamicQL.Resources;
using Bpm.IntegratedServices.QPay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Bpm.Workflow.Engine.Delegate;
using Castle.Core.Logging;
using Bpm.Workflow.IntegratedServices;
using Abp.Domain.Uow;

namespace Bpmn.Engine.Utility
{
    public class IntegratedServiceHelper
    {
        /// <summary>
        /// A tenant id is tried first and then once more with null, so a tenant without its own
        /// merchant uses the host's merchant and bank accounts; a null TenantId gets only the host
        /// lookup.
        /// </summary>
        public static InvoiceCreateRequest GetQpayMerchant(int? TenantId, IDelegateService delegateService)
        {
            var iocResolver = delegateService.GetResolver();

            InvoiceCreateRequest? invRqst = TryGetQpayMerchant(TenantId, iocResolver, delegateService);
            if (invRqst == null && TenantId.HasValue)
            {
                using(var logger = iocResolver.ResolveAsDisposable<ILogger>())
                {
                    logger.Object.Info($"QPay is not configured for tenant {TenantId}; falling back to host configuration.");
                    invRqst = TryGetQpayMerchant(null, iocResolver, delegateService);
                }
            }

            // Reached only when every lookup returned null, meaning no merchant row was found or
            // the row had no qpay_id.
            return invRqst ?? throw new UserFriendlyException("QPay Merchant is not configured. Please contact your admin to setup QPay configuraion");
        }

        /// <summary>
        /// Returns null instead of throwing when the merchant record or its qpay_id is missing, so
        /// the caller can fall back. It reads Current, so it must run inside an active unit of
        /// work, and it blocks on each query's Result.
        /// </summary>
        private static InvoiceCreateRequest? TryGetQpayMerchant(int? tenantId, IIocResolver resolver, IDelegateService delegateService)
        {
            using (var uowManager = resolver.ResolveAsDisposable<IUnitOfWorkManager>())
            {
                // Both resource queries below run under this tenant id. Disposing the returned
                // scope at the end of the block restores the previous tenant filter.
                using (uowManager.Object.Current.SetTenantId(tenantId))
                {
                    using (var resourceQueryManager = resolver.ResolveAsDisposable<IResourceQueryManager>())
                    {
                        var resourceQueryInput = new ResourceQueryInput()
                        {
                            Key = "is_qpay_merchant"
                        };

                        var qpayMerchant = resourceQueryManager.Object.Resources(resourceQueryInput).Result;

                        if (qpayMerchant.Items.Count == 0)
                        {
                            return null;
                        }

                        // Only the first matching row is used, and its is_qpay_merchant field must
                        // be an object that holds qpay_id.
                        var qpayData = qpayMerchant.Items[0];
                        JToken? qpayMerchantData = qpayData["is_qpay_merchant"];

                        if (qpayMerchantData?["qpay_id"] == null)
                        {
                            return null;
                        }

                        string qpayId = qpayMerchantData["qpay_id"]!.ToString();

                        JToken? invoiceModuleCode;
                        // A missing, null, empty or whitespace invoice_module_code becomes the
                        // literal "default", so the first bank query always has a module value to
                        // filter on.
                        if (!delegateService.GetConditionKeyValuePairs().TryGetValue("invoice_module_code", out invoiceModuleCode)
                            || invoiceModuleCode == null
                            || invoiceModuleCode.Type == JTokenType.Null
                            || string.IsNullOrWhiteSpace(invoiceModuleCode.ToString()))
                        {
                            invoiceModuleCode = JToken.FromObject("default");
                        }

                        // JsonConvert.ToString quotes and escapes the module code, so any
                        // character in it stays inside the filter string. The query selects
                        // QPay-connected accounts whose moduleCode equals that value.
                        var resourceBankFilterKeyJson = $@"
                {{
                    ""key"": ""fina_bank_account"",
                    ""query"": {{
                        ""rules"": [
                            {{
                                ""field"": ""qpayConnection"",
                                ""type"": ""bool"",
                                ""condition"": {{
                                    ""filter"": true,
                                    ""type"": ""equal""
                                }}
                            }},
                            {{
                                ""field"": ""moduleCode"",
                                ""type"": ""text"",
                                ""condition"": {{
                                    ""filter"": {JsonConvert.ToString(invoiceModuleCode!.ToString())},
                                    ""type"": ""equal""
                                }}
                            }}
                        ]
                    }}
                }}";

                        var resourceBankRqst = JsonConvert.DeserializeObject<ResourceQueryInput>(resourceBankFilterKeyJson);
                        var bankAccQry = resourceQueryManager.Object.Resources(resourceBankRqst).Result;
                        var bankAccounts = new List<BankAccount>();
                        string currency = string.Empty;

                        // If no account matches the module code, the query is repeated with only
                        // the qpayConnection rule. If that also finds nothing, the request is
                        // built with an empty account list and an empty currency.
                        if (bankAccQry.TotalCount == 0)
                        {
                            resourceBankFilterKeyJson = $@"
                                    {{
                                        ""key"": ""fina_bank_account"",
                                        ""query"": {{
                                            ""rules"": [
                                                {{
                                                    ""field"": ""qpayConnection"",
                                                    ""type"": ""bool"",
                                                    ""condition"": {{
                                                        ""filter"": true,
                                                        ""type"": ""equal""
                                                    }}
                                                }}
                                            ]
                                        }}
                                    }}";
                            resourceBankRqst = JsonConvert.DeserializeObject<ResourceQueryInput>(resourceBankFilterKeyJson);
                            bankAccQry = resourceQueryManager.Object.Resources(resourceBankRqst).Result;
                        }

                        // Every returned account is added with IsDefault set. The fields are read
                        // with null-forgiving operators, so each row is expected to carry number,
                        // bank, name, currency and ibanAcctNo.
                        foreach (var bankAcc in bankAccQry.Items)
                        {
                            bankAccounts.Add(
                                new BankAccount()
                                {
                                    AccountNumber = bankAcc["fina_bank_account"]!["number"]!.ToString(),
                                    AccountBankCode = bankAcc["fina_bank_account"]!["bank"]!.ToString(),
                                    AccountName = bankAcc["fina_bank_account"]!["name"]!.ToString(),
                                    AccountCurrency = bankAcc["fina_bank_account"]!["currency"]!.ToString(),
                                    IbanAcctNo = bankAcc["fina_bank_account"]!["ibanAcctNo"]!.ToString(),
                                    IsDefault = true
                                });

                            // The currency is overwritten for each account, so the request carries
                            // the currency of the last account in result order.
                            currency = bankAcc["fina_bank_account"]!["currency"]!.ToString();
                        }

                        return new InvoiceCreateRequest()
                        {
                            MerchantId = qpayId,
                            Currency = currency,
                            BankAccounts = bankAccounts
                        };

                    }
                }
            }
        }

        /// <summary>
        /// The runner's tenant is kept for any recipient other than Host and UserInputTenantId. It
        /// is also kept when the user-input value is not an integer, either as given or after
        /// substitution. Host gives null, which means the host scope.
        /// </summary>
        public static int? ParsePaymentReceiverTenantId(ServiceEntity service, IDelegateService delegateService)
        {
            int? receiverTenantId = delegateService.RunnerTenantId;

            if (service.PaymentRecipient == PaymentRecipient.Host)
            {
                receiverTenantId = null;
            }
            else if (service.PaymentRecipient == PaymentRecipient.UserInputTenantId)
            {
                if (int.TryParse(service.PaymentRecipientTenantId, out var parsedTenantId))
                {
                    receiverTenantId = parsedTenantId;
                }
                else
                {
                    var resolvedTenant = ConvertHelper.ReplaceCurlyBracketsRegex(
                        service.PaymentRecipientTenantId!,
                        delegateService.GetConditionKeyValuePairs(),
                        true);
                    if (int.TryParse(resolvedTenant, out parsedTenantId))
                    {
                        receiverTenantId = parsedTenantId;
                    }
                }
            }

            return receiverTenantId;
        }

        /// <summary>
        /// The total is the unit amount times the quantity, and the quantity is 1 when
        /// PaymentQuantity is null or empty. For example, a quantity that resolves to "3" and a
        /// unit amount that resolves to "2500" give 7500.
        /// </summary>
        public static decimal CalculateTotalAmount(ServiceEntity service, IDelegateService delegateService)
        {
            int quantity = 1;

            if (!string.IsNullOrEmpty(service.PaymentQuantity))
            {
                // Convert.ToInt32 throws FormatException when the resolved quantity is not an
                // integer (for example "2.5") and OverflowException when it is beyond the int
                // range.
                quantity = Convert.ToInt32(ConvertHelper.ReplaceCurlyBracketsRegex(
                    service.PaymentQuantity,
                    delegateService.GetConditionKeyValuePairs(),
                    true));
            }

            // The unit amount has no default. Convert.ToDecimal parses it with the current
            // culture, so the accepted decimal separator depends on that culture.
            var unitAmount = Convert.ToDecimal(ConvertHelper.ReplaceCurlyBracketsRegex(
                service.PaymentUnitAmount,
                delegateService.GetConditionKeyValuePairs(),
                true));

            return unitAmount * quantity;
        }
    }
}
