using Abp.Domain.Entities;

namespace Bpm.Workflow
{
    public enum ProcessVariableType
    {
        Process,
        Activity
    }

    /// <summary>
    /// A named value of a process instance, or of one activity in it.
    /// </summary>
    public class ProcessVariable : Entity<long>
    {
        public long ProcessInstanceId { get; set; }
        /// <summary>
        /// The activity's guid; null for a variable of the process.
        /// </summary>
        public string ActivityGuid { get; set; }
        public ProcessVariableType VariableType { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class ProcessVariableKeys
    {
        public const string PaymentRequired = "PaymentRequired";
        public const string PaymentStatus = "PaymentStatus";
        public const string PaymentType = "PaymentType";
        public const string InvoiceId = "InvoiceId";
        public const string PaidInvoiceId = "PaidInvoiceId";
    }

    public enum PaymentType
    {
        Qpay
    }
}
