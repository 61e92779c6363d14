namespace DravaZo.Functions.AutomaticSenders
{
    /// <summary>
    /// The function of an AutomaticSendSetting. The sending itself is the editor sending
    /// behaviour's: SendReceiveManager's sending loop calls its AutomaticSend, which reads this
    /// setting's MoveNext and MoveStatic, takes each message from the source provider and sends it;
    /// the loop keeps the Delay and InfinateLoop. So this function has nothing of its own to do.
    /// </summary>
    public class AutomaticSend : FunctionProvider
    {
        public AutomaticSend()
        {
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }
    }
}
