/*
 * Lists toolbar commands with explicit values starting at Nothing = 0, so each command keeps its
 * integer even if members are reordered or new ones are inserted.
 */
using System.Windows.Forms;

namespace PRIVARA.GUI
{
    internal enum ToolStripCommandEnum
    {
        Nothing = 0,
        Check = 1,
        CopyItem = 2,
        Cut = 3,
        Delete = 4,
        Excel = 5,
        Export = 6,
        Help = 7,
        Import = 8,
        InsertItem = 9,
        MoveDown = 10,
        MoveLeft = 11,
        MoveRight = 12,
        MoveUp = 13,
        NewItem = 14,
        Open = 15,
        Paste = 16,
        Print = 17,
        Redo = 18,
        RefreshDB = 19,
        SaveDB = 20,
        Settings = 21,
        StartAll = 22,
        Start = 23,
        Stop = 24,
        Undo = 25,
        Wizard = 26,
    }
}
