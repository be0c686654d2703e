/*
 * Checking is 0, so it is the default value of this type.
 */
namespace Ralvira.Data
{
    public enum BankAccountType
    {
        Checking = 0,
        Savings = 1,
        Unknown = 2,
    }
}
