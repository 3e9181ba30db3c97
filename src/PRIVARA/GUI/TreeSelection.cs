/*
 * Three check states and a delegate that passes an object with its new state.
 */
namespace PRIVARA.GUI
{
    public enum TreeSelectionEnum
    {
        UNCHECKED = 0,
        CHECKED = 1,
        PARTLY_CHECKED = 2
    }

    public delegate void OnTripleStatusDelegate(object obj, TreeSelectionEnum newTrippleState);
}
