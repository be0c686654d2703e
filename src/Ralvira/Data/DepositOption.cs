/*
 * An enumeration with no named values, so any value needs a cast.
 */
namespace Ralvira.Data
{
    public enum DepositOption
    {
    }
}
