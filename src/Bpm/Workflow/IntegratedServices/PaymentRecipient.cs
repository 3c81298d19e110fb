/*
 * Who receives a service task's payment.
 */
namespace Bpm.Workflow.IntegratedServices
{
    public enum PaymentRecipient
    {
        RunnerTenant,
        Host,
        UserInputTenantId
    }
}
