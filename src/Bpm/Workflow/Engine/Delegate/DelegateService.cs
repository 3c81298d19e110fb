/*
 * Gives one activity of a process instance access to the container, a conditions dictionary and
 * process variables. Each variable read or write resolves a unit of work manager and a repository,
 * runs the action in a unit of work begun there, and completes it. This lets a later
 * DelegateService for the same instance read saved values. Variables match on instance, type,
 * activity guid and name, and process variables carry a null guid.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Bpm.Workflow.Engine.Delegate
{
    /// <summary>
    /// The delegate service of one activity of one process instance. Variables are stored through
    /// the repository, so a later run of the activity reads what an earlier one saved.
    /// </summary>
    public class DelegateService : IDelegateService
    {
        private readonly IIocResolver _iocResolver;
        private readonly long _processInstanceId;
        /// <summary>
        /// The caller's dictionary is kept as given, not copied, so SetCondition changes show in
        /// the caller's dictionary too.
        /// </summary>
        private readonly IDictionary<string, JToken> _conditions;

        public DelegateService(IIocResolver iocResolver, long processInstanceId, string activityGuid,
            int? runnerTenantId, IDictionary<string, JToken> conditions)
        {
            _iocResolver = iocResolver;
            _processInstanceId = processInstanceId;
            ActivityGuid = activityGuid;
            RunnerTenantId = runnerTenantId;
            _conditions = conditions;
        }

        public string ActivityGuid { get; }

        public int? RunnerTenantId { get; }

        public IIocResolver GetResolver() => _iocResolver;

        public IDictionary<string, JToken> GetConditionKeyValuePairs() => _conditions;

        public void SetCondition(string key, JToken value) => _conditions[key] = value;

        /// <summary>
        /// PaidInvoiceId is a process variable, so it is looked up with a null activity guid.
        /// </summary>
        public string GetPaidInvoiceId() => GetVariable(ProcessVariableType.Process, ProcessVariableKeys.PaidInvoiceId);

        public string GetVariable(ProcessVariableType variableType, string name)
        {
            // For example, GetVariable(Activity, "PaymentStatus") in activity "pay" finds the row
            // whose guid is "pay".
            var activityGuid = variableType == ProcessVariableType.Activity ? ActivityGuid : null;
            return UseVariables(repository => Find(repository, variableType, activityGuid, name)?.Value);
        }

        /// <summary>
        /// Acts as an upsert: an existing row for the guid and name has its value replaced,
        /// otherwise a new row is added, so repeated saves keep one row per name.
        /// </summary>
        public void SaveActivityVariable(string activityGuid, string activityName, string name, string value)
        {
            UseVariables(repository =>
            {
                var variable = Find(repository, ProcessVariableType.Activity, activityGuid, name)
                    ?? new ProcessVariable
                    {
                        ProcessInstanceId = _processInstanceId,
                        ActivityGuid = activityGuid,
                        VariableType = ProcessVariableType.Activity,
                        Name = name
                    };
                variable.Value = value;
                // InsertOrUpdate returns the entity, which gives UseVariables a result to pass
                // back.
                return repository.InsertOrUpdate(variable);
            });
        }

        private ProcessVariable Find(IRepository<ProcessVariable, long> repository,
            ProcessVariableType variableType, string activityGuid, string name)
        {
            return repository.FirstOrDefault(x => x.ProcessInstanceId == _processInstanceId &&
                x.VariableType == variableType && x.ActivityGuid == activityGuid && x.Name == name);
        }

        private T UseVariables<T>(Func<IRepository<ProcessVariable, long>, T> action)
        {
            // Disposable resolution releases both components when the block ends. Complete runs
            // before the unit of work is disposed so the change is kept.
            using (var unitOfWorkManager = _iocResolver.ResolveAsDisposable<IUnitOfWorkManager>())
            using (var repository = _iocResolver.ResolveAsDisposable<IRepository<ProcessVariable, long>>())
            using (var unitOfWork = unitOfWorkManager.Object.Begin())
            {
                var result = action(repository.Object);
                unitOfWork.Complete();
                return result;
            }
        }
    }
}
