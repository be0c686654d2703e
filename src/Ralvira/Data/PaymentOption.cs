namespace Ralvira.Data
{
    /// <summary>
    /// ACH is 0, so it is the default payment method.
    /// </summary>
    public enum PaymentOption
    {
        ACH = 0,
        PaperCheck = 1,
        Credit = 2,
        Wire = 3
    }
}
