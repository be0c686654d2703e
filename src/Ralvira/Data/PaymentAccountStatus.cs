/*
 * Account states step by five up to 20, then Frozen is 30.
 */
namespace Ralvira.Data
{
    public enum PaymentAccountStatus
    {
        Pending = 0,
        Active = 5,
        Inactive = 10,
        Rejected = 15,
        RejectedInactive = 20,
        Frozen = 30
    }
}
