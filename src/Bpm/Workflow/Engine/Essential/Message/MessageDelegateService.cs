/*
 * Turns process message events into outbox events. Both publishing methods set the runner's
 * MessageTopic and save SmallProcessEvents through OutboxManager under that topic. Each event
 * carries the runner's tenant and user, plus conditions and a process guid and version.
 * ConsumeMessageAsync reads a stored message line as a SmallProcessEvent and reports Failed when
 * that fails.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Reflection.Extensions;
using Bpm.Workflow.Definition;
using Bpm.Workflow.Definition.DomainService.Dto;
using Bpm.Workflow.Definition.Dto;
using Bpm.Workflow.Definition.Enums;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Extensions;
using Bpm.Workflow.Engine.Handler;
using Bpm.Workflow.Engine.Handler.Params;
using Bpm.Workflow.Engine.Intergrated.Matching;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Bpm.Workflow.Message;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bpm.Workflow.Engine.Essential.Message
{
    public class MessageDelegateService
    {
        public static async Task EndEventMessageCatch_SubscribeAsync
            (ProcessInstance processInstance, WfAppRunner appRunner, IIocResolver iocResolver)
        {
            // The topic is the instance's trigger expression, and the event names this instance's
            // own process guid and version.
            var topic = processInstance.TriggerExpression;
            appRunner.MessageTopic = topic;
            var doc = new JObject();
            foreach (var kv in appRunner.Conditions)
            {
                doc[kv.Key] = kv.Value;
            }
            var smallEvent = new SmallProcessEvent()
            {
                TenantId = appRunner.TenantId.GetValueOrDefault(),
                UserId = appRunner.UserId,
                ProcessGuid = processInstance.ProcessGuid,
                Version = processInstance.Version,
                Conditions = appRunner.Conditions
            };
            var outboxManager = iocResolver.Resolve<OutboxManager>();
            await outboxManager.SaveEventAsync(topic, smallEvent);
        }

        public static async Task PublishMessageAsync
            (ProcessInstance processInstance, ActivityEntity throwActivity, ActivityInstance throwActivityInstance,
            WfAppRunner appRunner
            , IIocResolver iocResolver)
        {
            // The topic comes from the throw activity, while the event is addressed to the catch
            // process that XPDLHelper finds through its out parameter.
            var topic = throwActivity.TriggerDetail.Expression;
            appRunner.MessageTopic = topic;

            OutboxManager outboxDomainLogger = iocResolver.Resolve<OutboxManager>();
            Process catchProcess;
            var catchActivity = XPDLHelper.GetMessageCatchActivity
                (processInstance, throwActivity, throwActivityInstance, iocResolver, out catchProcess);

            // When the conditions hold the topic as a key, its value is a list of message bodies
            // and each body becomes its own event. For example, {"order.paid":[{"id":1},{"id":2}]}
            // gives two events, with conditions {"id":1} and {"id":2}.
            if (appRunner.Conditions.ContainsKey(topic))
            {
                var messages = appRunner.Conditions[topic] as JArray;
                // The foreach casts every element to JObject, so each element must be a JSON
                // object.
                foreach (JObject messageBody in messages)
                {
                    // The body's fields become the event's top-level conditions.
                    var conditions = messageBody.ToObject<Dictionary<string, JToken>>();

                    var smallEvent = new SmallProcessEvent()
                    {
                        TenantId = appRunner.TenantId.GetValueOrDefault(),
                        UserId = appRunner.UserId,
                        ProcessGuid = catchProcess.ProcessGuid,
                        Version = catchProcess.Version,
                        Conditions = conditions
                    };
                    await outboxDomainLogger.SaveEventAsync(topic, smallEvent);
                }
            }
            else
            {
                var smallEvent = new SmallProcessEvent()
                {
                    TenantId = appRunner.TenantId.GetValueOrDefault(),
                    UserId = appRunner.UserId,
                    ProcessGuid = catchProcess.ProcessGuid,
                    Version = catchProcess.Version,
                    Conditions = appRunner.Conditions
                };

                await outboxDomainLogger.SaveEventAsync(topic, smallEvent);
            }
        }

        [UnitOfWork]
        public static async Task<MessageConsumedResult> ConsumeMessageAsync
            (MessageEntity entity, IIocResolver resolver)
        {
            // The result starts at the default status and changes only on failure.
            var msgResult = MessageConsumedResult.Default();
            ILogger logger = resolver.Resolve<ILogger>();
            try
            {
                var smallEvent = JsonConvert.DeserializeObject<SmallProcessEvent>(entity.Line);
            }
            catch (Exception ex)
            {
                // The exception is caught and not rethrown, so the caller gets a Failed result
                // holding its message.
                msgResult.Status = MessageConsumedStatus.Failed;
                msgResult.Message = ex.Message;
                logger.Error($"Error consuming message: {ex.Message}", ex);
            }

            return msgResult;
        }

    }
}
