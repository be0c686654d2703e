/*
 * Invalid is 0, the default; Remittance.Normalize fills in Invoice.
 */
namespace Ralvira.Data
{
    public enum InvoiceType
    {
        Invalid = 0,
        Invoice = 1,
        CreditMemo = 2,
        DebitMemo = 3,
        FinanceCharge = 4,
        Return = 5
    }
}
