using System;

namespace Ralvira.Data
{
	/// <summary>
	/// A Property is a simple way to save information as relates to UserProfiles
	/// </summary>
	public class Property
	{
		/// <summary>
		/// Type values are the numbers fixed in PropertyType, so they must stay stable.
		/// </summary>
		public PropertyType Type { get; set; }
		public string Notes { get; set; }
		public string Value { get; set; }
		public DateTime? LastUpdated { get; set; }
	}
}
