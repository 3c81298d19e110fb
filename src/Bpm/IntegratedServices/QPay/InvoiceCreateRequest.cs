/*
 * Carries the merchant, currency and bank accounts of a QPay invoice request. Each BankAccount
 * gives one account's number, bank code, name, currency, IBAN and an IsDefault flag.
 */
using System.Collections.Generic;

namespace Bpm.IntegratedServices.QPay
{
    public class InvoiceCreateRequest
    {
        public string MerchantId { get; set; }
        public string Currency { get; set; }
        public List<BankAccount> BankAccounts { get; set; }
    }

    public class BankAccount
    {
        public string AccountNumber { get; set; }
        public string AccountBankCode { get; set; }
        public string AccountName { get; set; }
        public string AccountCurrency { get; set; }
        public string IbanAcctNo { get; set; }
        public bool IsDefault { get; set; }
    }
}
