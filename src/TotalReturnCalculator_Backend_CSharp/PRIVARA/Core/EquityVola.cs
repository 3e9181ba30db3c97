/*
 * Defines EquityVola, whose only constructor throws NotImplementedException, so constructing one
 * always fails.
 */
namespace PRIVARA.Core
{
	internal class EquityVola
	{
		internal EquityVola()
		{
			throw new NotImplementedException("EquityVola is not implemented!");
		}
	}
}
