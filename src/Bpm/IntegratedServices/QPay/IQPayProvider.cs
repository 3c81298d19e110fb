/*
 * Asks a payment service whether an invoice has been paid.
 */
using System.Threading.Tasks;

namespace Bpm.IntegratedServices.QPay
{
    public interface IQPayProvider
    {
        Task<bool> IsInvoicePaidAsync(string invoiceId);
    }
}
