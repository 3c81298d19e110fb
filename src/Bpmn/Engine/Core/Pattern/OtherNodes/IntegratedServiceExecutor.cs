/*
 * Decides whether a workflow activity's required payment has been made, and throws when it cannot
 * confirm one. Execute reads the activity's payment variables and sends only the Qpay payment type
 * on to ProcessQpay. ProcessQpay first asks the QPay provider and compares the invoice id with the
 * delegate service's paid invoice id. If neither confirms payment, it checks the bank accounts
 * listed in the QPayInvoiceResult condition for a matching transaction. Success saves
 * PaymentStatus as "true" and sets conditions that name the route which confirmed payment; failure
 * throws a UserFriendlyException.
 */
namespace Bpmn.Engine.Core.Pattern.OtherNodes
{
    using System;
    using System.Collections.Generic;
    using Abp.Dependency;
    using Abp.UI;
    using Bpm.IntegratedServices.KhanBank;
    using Bpm.IntegratedServices.QPay;
    using Bpm.Workflow;
    using Bpm.Workflow.Engine.Delegate;
    using Castle.Core.Logging;
    using Newtonsoft.Json.Linq;

    internal class IntegratedServiceExecutor
    {
        /// <summary>
        /// Does nothing when PaymentRequired is missing, unparsable or false, or when PaymentStatus
        /// already parses as true. For example, a previously saved "true" skips the whole check.
        /// </summary>
        internal static void Execute(IDelegateService delegateService)
        {
            string paymentRequiredString = delegateService.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentRequired);

            if (paymentRequiredString != null && bool.TryParse(paymentRequiredString, out bool paymentRequired) && paymentRequired)
            {
                // Төлбөр төлсөн эсэхийг шалгах PaymentStatus
                var paymentStatusString = delegateService.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentStatus);

                // A missing or unparsable status counts as unpaid, the same as "false".
                if (!bool.TryParse(paymentStatusString, out bool paymentStatus) || !paymentStatus)
                {
                    // Статус нь "true" биш бол төлбөрийн төрлийг шалгаж сервис дуудаж төлбөр төлсөн эсэхийг шалгана.
                    var paymentTypeString = delegateService.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.PaymentType);

                    // paymentTypeString-ийг PaymentType enum-руу parse хийх
                    if (Enum.TryParse(paymentTypeString, out PaymentType paymentType))
                    {
                        switch (paymentType)
                        {
                            case PaymentType.Qpay:
                                ProcessQpay(delegateService);
                                break;
                            // Only Qpay is verified. Any other parsed type, including an undefined number, stops the process.
                            default:
                                throw new UserFriendlyException("Invalid payment type.");
                        }
                    }
                    else
                    {
                        // Reached for a null or empty type string, or one whose case differs from
                        // the enum name, because this Enum.TryParse overload is case-sensitive.
                        throw new UserFriendlyException("Invalid payment type.");
                    }
                }
            }
        }

        private static void ProcessQpay(IDelegateService delegateService)
        {
            // The invoice id is compared with the paid id, sent to QPay and included in the
            // failure message.
            string invoiceId = delegateService.GetVariable(ProcessVariableType.Activity, ProcessVariableKeys.InvoiceId);
            IIocResolver resolver = delegateService.GetResolver();
            ILogger logger = resolver.Resolve<ILogger>();

            string paidInvoiceId = delegateService.GetPaidInvoiceId();

            IQPayProvider qPayProvider = resolver.Resolve<IQPayProvider>();
            // Blocks on the async call, so an exception from the provider propagates out of
            // Execute.
            bool isPaid = qPayProvider.IsInvoicePaidAsync(invoiceId).GetAwaiter().GetResult();

            // QPay дээр төлөгдсөн байвал
            if (!string.IsNullOrEmpty(paidInvoiceId) && paidInvoiceId.Equals(invoiceId))
            {
                // A matching id overrides a false provider answer, so either source alone is
                // enough.
                isPaid = true;
            }

            if (isPaid)
            {
                // Статусыг true болгож үлдээнэ
                delegateService.SaveActivityVariable(delegateService.ActivityGuid, string.Empty, ProcessVariableKeys.PaymentStatus, "true");
                // Only the QPay route also records the invoice id as a condition.
                delegateService.SetCondition("is_payment_type", "Qpay");
                delegateService.SetCondition("qpayInvoiceId", invoiceId);
            }
            else
            {
                // The bank is consulted only when both QPay checks fail.
                KhanBankManager khanBankManager = resolver.Resolve<KhanBankManager>();
                // QPayInvoiceResult-аас нэхэмжлэлийн дүн мэдээлэл авна
                IDictionary<string, JToken> conditionDict = delegateService.GetConditionKeyValuePairs();
                bool newPaid = false;
                // Any missing piece leaves newPaid false and leads to the throw below: no
                // condition dictionary, no QPayInvoiceResult, a non-positive amount, an empty
                // description or no bankAccounts array.
                if (conditionDict != null && conditionDict.ContainsKey("QPayInvoiceResult"))
                {
                    JToken qpayResult = conditionDict["QPayInvoiceResult"];
                    // Parsed with the current culture. "1500" gives 1500 and continues, while "0"
                    // or "abc" stops here.
                    if (double.TryParse(qpayResult["amount"]?.ToString(), out double amount) && amount > 0)
                    {
                        string transactionDesc = qpayResult["transactionDesciption"]?.ToString();
                        if (!string.IsNullOrEmpty(transactionDesc))
                        {
                            // bankAccounts массив байвал давтана
                            JArray bankAccounts = qpayResult["bankAccounts"] as JArray;
                            if (bankAccounts != null)
                            {
                                // Entries that are not objects, or that lack a non-empty
                                // account_number, are skipped.
                                foreach (JToken acctToken in bankAccounts)
                                {
                                    JObject acctObj = acctToken as JObject;
                                    if (acctObj != null && acctObj.ContainsKey("account_number"))
                                    {
                                        string accountNumber = acctObj["account_number"]?.ToString();
                                        if (!string.IsNullOrEmpty(accountNumber))
                                        {
                                            // Transaction шалгах
                                            newPaid = khanBankManager.CheckTransaction(accountNumber, transactionDesc, amount).Result;
                                            if (newPaid)
                                            {
                                                // Stops at the first account that confirms a
                                                // transaction, so later accounts are not queried. A
                                                // false result moves on to the next account.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (newPaid)
                {
                    // Статусыг true болгож үлдээнэ
                    delegateService.SaveActivityVariable(delegateService.ActivityGuid, string.Empty, ProcessVariableKeys.PaymentStatus, "true");
                    delegateService.SetCondition("is_payment_type", "KhanBank");
                }
                else
                {
                    // PaymentStatus is left unchanged, so the next call of Execute repeats the
                    // whole check.
                    throw new UserFriendlyException("Төлбөр төлөгдөөгүй байна ! Нэхэмжлэхийн дугаар: " + invoiceId);
                }
            }
        }
    }
}
