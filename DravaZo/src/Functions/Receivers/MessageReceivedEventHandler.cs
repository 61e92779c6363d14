namespace DravaZo.Functions.Receivers
{
    /// <summary>
    /// The workflow instance is passed by ref, so a handler can replace it for the raiser.
    /// </summary>
    public delegate void MessageReceivedEventHandler(object sender, ref WorkflowInstance workflowInstance);
}
