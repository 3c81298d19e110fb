/*
 * Implements an AND join over multiple-instance branches by counting arriving tokens on one
 * converging gateway activity instance. The first branch to arrive creates that instance and takes
 * its required count from GetTokensRequired. Later branches look it up with GetActivityRunning and
 * increment its stored TokensHad. Each arrival also records a transition instance from its source
 * activity instance. The gateway is completed on the arrival that brings the count up to the
 * required number.
 */
using Abp.Dependency;
using Bpm.Workflow;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Data;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Core.Context;
using Bpm.Workflow.Engine.Core.Tracking.Track;
using Bpm.Workflow.Engine.Core.Instancing;
using Bpm.Workflow.Engine.Xpdl.Instancing;
using Bpm.Workflow.Engine.Core.Pattern;
using Bpm.Workflow.Engine.Core.Pattern.Gateway;

namespace Welletix.Engine.Core.Pattern.Gateway
{
    /// <summary>
    /// AND Join Multipla Instance Network Runner
    /// 含义：当到达联接的第一个输入信号入栈时，将创建Join网关任务节点生成该任务节点的相应的实例
    /// 当第二个...的信号入栈时，只更新Join网关任务节点实例的相应参数，不再重复创建对应的实例，
    /// 当最后一个信号入栈时，将完成Join网关任务节点
    /// </summary>
    internal class NodeMediatorAndJoinMI : NodeMediatorGateway, ICompleteGatewayAutomaticlly
    {
        internal NodeMediatorAndJoinMI(
            ActivityEntity activity,
            IProcessModel processModel,
            IIocResolver iocResolver)
            : base(activity, processModel, iocResolver)
        {
        }

        /// <summary>
        /// 获得汇聚所需要的信号数
        /// </summary>
        /// <param name="appInstanceId">应用实例ID</param>
        /// <param name="processInstanceId">流程实例ID</param>
        /// <param name="joinNode">联接节点</param>
        /// <returns>信号数</returns>
        internal int GetTokensRequired(long appInstanceId, long processInstanceId, ActivityEntity joinNode)
        {
            //对应分离网关的活动节点
            int index = 0;
            int totalForwardNum = 0;
            // Walks back from the join to its matching split gateway, then takes the latest
            // instance of that split within this process instance.
            var forkNode = this.ProcessModel.GetBackwardGatewayActivity(joinNode, ref index, ref totalForwardNum);
            var ai = activityInstanceManager.GetActivityInstanceLatest(processInstanceId, forkNode.ActivityGuid);

            //找到当前可用分离网关节点实例内嵌套的分离网关节点实例数
            var aiList = activityInstanceManager.GetValIdSplitedActivityInstanceList(processInstanceId, ai.Id);
            // The required token count is the number of valid split instances under that fork
            // instance. For example, a fork that spawned 3 branch instances makes the join wait
            // for 3 tokens.
            var tokensRequired = aiList.Count;

            return tokensRequired;
        }

        /// <summary>
        /// 通知汇聚完成
        /// </summary>
        /// <param name="processInstance">流程实例</param>
        /// <param name="transitionGuid">递迁线唯一标识</param>
        /// <param name="fromActivity">来源活动</param>
        /// <param name="fromActivityInstance">来源活动实例</param>
        /// <param name="runner">运行器</param>
        /// <returns>自动完成执行结果</returns>
        public NodeAutoExecutedResult CompleteAutomaticlly(ProcessInstance processInstance, 
            string transitionGuid, ActivityEntity fromActivity,
            ActivityInstance fromActivityInstance, WfAppRunner runner)
        {
            // The result of this lookup decides whether the current arrival is treated as the
            // first token or as a later one.
            var activityInstance = activityInstanceManager.GetActivityRunning(processInstance.Id, GatewayActivity.ActivityGuid);

            int tokensRequired = 0;
            int tokensHad = 0;

            //不存在，创建新的活动实例对象
            if (activityInstance == null)
            {
                var aiNew = this.CreateActivityInstanceObject(GatewayActivity, processInstance, runner);
                // The stored count starts at 1 for this first token while the local tokensHad
                // stays 0. The check below then tests 0 + 1 against the required count, so the
                // gateway completes at once only when a single token is required.
                aiNew.TokensRequired = GetTokensRequired(processInstance.AppInstanceId, processInstance.Id, GatewayActivity);
                aiNew.TokensHad = 1;
                tokensRequired = aiNew.TokensRequired;
                
                aiNew.ActivityState = ActivityState.Running;
                aiNew.GatewayDirection = GatewayDirection.Converging;
                aiNew.NextStepPerformers = NextStepUtility.SerializeNextStepPerformers(runner.NextActivityPerformers);
                this.InsertActivityInstance(aiNew);

                this.InsertTransitionInstance(processInstance,
                            transitionGuid,
                            fromActivityInstance,
                            aiNew,
                            TransitionType.Normal,
                            TransitionFlyingType.SequenceFlow, runner);
            }
            else
            {
                GatewayActivityInstance = activityInstance;
                tokensRequired = GatewayActivityInstance.TokensRequired;
                // The count is read before IncreaseTokensHad runs, so tokensHad + 1 below is the
                // count that includes this arrival.
                tokensHad = GatewayActivityInstance.TokensHad;
                activityInstanceManager.IncreaseTokensHad(GatewayActivityInstance.Id, runner);

                this.InsertTransitionInstance(processInstance,
                            transitionGuid,
                            fromActivityInstance,
                            activityInstance,
                            TransitionType.Normal,
                            TransitionFlyingType.SequenceFlow, runner);
            }

            // Traced for 3 required tokens: the three arrivals see 0, 1 and 2 before counting
            // themselves, so only the third meets 2 + 1 == 3 and completes the gateway.
            if(tokensHad + 1 == tokensRequired)
            {
                //设置活动实例为完成任务状态
                this.CompleteActivityInstance(GatewayActivityInstance.Id, runner);
                GatewayActivityInstance.ActivityState = ActivityState.Completed;
            }
            
            // Success is returned whether or not the join completed, so this result does not show
            // that more tokens are still awaited.
            var result = NodeAutoExecutedResult.CreateGatewayExecutedResult(NodeAutoExecutedStatus.Success);
            return result;
        }
    }
}
