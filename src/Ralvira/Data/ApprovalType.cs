namespace Ralvira.Data
{
    /// <summary>
    /// Approved document kinds start at 1; zero names neither kind.
    /// </summary>
    public enum ApprovalType
    {
        Invoice = 1,
        Payment = 2
    }
}
