/*
 * General-ledger roles numbered 1 to 10; VendorGLCode stores one in GLTypeID.
 */
namespace Ralvira.Data
{
    public enum GLType
    {
        Purchasing = 1,
        AP = 2,
        Freight = 3,
        Tax = 4,
        TradeDiscount = 5,
        Misc = 6,
        Unit = 7,
        Expense = 8,
        Discount = 9,
        BalanceSheet = 10
    }
}
