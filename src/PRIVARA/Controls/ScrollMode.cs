/*
 * Defines three scroll modes, and Auto, being zero, is the default value.
 */
namespace PRIVARA.PRIVARAForms
{
	internal enum ScrollMode
	{
		Auto,
		None,
		Always
	}
}
