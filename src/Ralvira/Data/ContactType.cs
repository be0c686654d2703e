/*
 * Members get implicit values 0 to 3; Vendor is the default.
 */
namespace Ralvira.Data
{
	public enum ContactType
	{
		Vendor,
		Customer,
		Agent,
		Master
	}
}
