namespace Ralvira
{
	/// <summary>
	/// Deployment targets; Development is 0, so it is the default value.
	/// </summary>
	public enum RalviraEnvironment
	{
		Development,
		Staging,
		Live,
		Custom
	}
}
