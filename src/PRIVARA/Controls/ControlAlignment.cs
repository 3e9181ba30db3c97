/*
 * Defines four alignment values, Near, Far, Center and Streched, numbered zero to three.
 */
namespace PRIVARA.PRIVARAForms
{
	internal enum ControlAlignment
	{
		Near,
		Far,
		Center,
		Streched
	}
}
