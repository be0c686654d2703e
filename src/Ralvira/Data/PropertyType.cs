namespace Ralvira.Data
{
	/// <summary>
	/// Explicit values 73 and 136; no other number names a member.
	/// </summary>
	public enum PropertyType
	{
		SyncAccountingGLs = 73,
		ResetSync = 136,
	}
}
