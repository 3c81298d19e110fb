using Bpm.Workflow.IntegratedServices;

namespace Bpm.Workflow.Engine.Xpdl.Entity
{
    /// <summary>
    /// Settings of a service task: who receives its payment, and how much.
    /// </summary>
    public class ServiceEntity
    {
        public PaymentRecipient PaymentRecipient { get; set; }
        /// <summary>
        /// A tenant id, or a template such as "{tenant_id}" resolved from the conditions.
        /// </summary>
        public string PaymentRecipientTenantId { get; set; }
        public string PaymentQuantity { get; set; }
        public string PaymentUnitAmount { get; set; }
    }
}
