namespace Ralvira.Data
{
    /// <summary>
    /// Approval outcomes start at 1, so zero names neither outcome.
    /// </summary>
    public enum ApprovalStatus
    {
        Approve = 1,
        Disapprove = 2
    }
}
