namespace AirMediaServer
{
    /// <summary>
    /// The pages of the port wizard, in the order Next walks them.
    /// </summary>
    public enum PortDataWizardPage
    {
        Intro,
        SelectPort,
        FirewallCheck,
        Completion
    }

    /// <summary>
    /// The state of one wizard step.
    /// </summary>
    public enum CompletionStatus
    {
        NotStarted,
        Started,
        Succeeded,
        Failed
    }

    /// <summary>
    /// The task the completion page is working on.
    /// </summary>
    public enum PortDataWizardCompletionTasks
    {
        NotStarted,
        UpdatingFirewall,
        RemovingPortReservation,
        AddingPortReservation,
        Completed
    }
}
