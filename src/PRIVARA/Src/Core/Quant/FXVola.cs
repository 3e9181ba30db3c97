/*
 * Declares the internal FXVola type; constructing it throws NotImplementedException.
 */
namespace PRIVARA.Core
{
    internal class FXVola
    {
        internal FXVola() => throw new NotImplementedException("FXVola is not implemented!");
    }
}
