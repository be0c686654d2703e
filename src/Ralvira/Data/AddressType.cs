/*
 * Numbered address kinds; 4 is skipped, so it names no member.
 */
namespace Ralvira.Data
{
    public enum AddressType
    {
        Home = 1,
        CreditCard = 2,
        CreditReport = 3,
        Lockbox = 5,
        Shipping = 6
    }
}
