
/*
 * Maps keyboard shortcuts to toolbar commands, turns a string into a command by its ending, and
 * lets a receiver refresh its toolbar and find a command's button. Tool items are matched to
 * commands through their Tag. A receiver answers visibility and enablement for each command, and
 * RefreshToolBar applies those answers to every tagged item.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PRIVARA.GUI
{
  internal static class ToolStripCommandEnumExtensions
  {
    public static int Count => ToolStripCommandEnum.GetNames(typeof(ToolStripCommandEnum)).Length;
    /// <summary>
    /// Each key combination and each command appears only once in this table.
    /// </summary>
    public static Core.BijectiveDictionary<Keys, ToolStripCommandEnum> HotkeyCommandDictionary { get; } = new()
    {
      { Keys.Control | Keys.OemQuestion, ToolStripCommandEnum.Check },
      { Keys.Control | Keys.C, ToolStripCommandEnum.CopyItem },
      { Keys.Control | Keys.X, ToolStripCommandEnum.Cut },
      { Keys.Control | Keys.Delete, ToolStripCommandEnum.Delete },
      { Keys.Control | Keys.E, ToolStripCommandEnum.Excel },
      { Keys.Control | Keys.T, ToolStripCommandEnum.Export },
      { Keys.F1, ToolStripCommandEnum.Help },
      { Keys.Control | Keys.I, ToolStripCommandEnum.Import },
      { Keys.Control | Keys.Insert, ToolStripCommandEnum.InsertItem },
      { Keys.Control | Keys.Down, ToolStripCommandEnum.MoveDown },
      { Keys.Control | Keys.Left, ToolStripCommandEnum.MoveLeft },
      { Keys.Control | Keys.Right, ToolStripCommandEnum.MoveRight },
      { Keys.Control | Keys.Up, ToolStripCommandEnum.MoveUp },
      { Keys.Control | Keys.N, ToolStripCommandEnum.NewItem },
      { Keys.Control | Keys.O, ToolStripCommandEnum.Open },
      { Keys.Control | Keys.V, ToolStripCommandEnum.Paste },
      { Keys.Control | Keys.P, ToolStripCommandEnum.Print },
      { Keys.Control | Keys.Y, ToolStripCommandEnum.Redo },
      { Keys.Control | Keys.S, ToolStripCommandEnum.SaveDB },
      { Keys.Control | Keys.R, ToolStripCommandEnum.RefreshDB },
      { Keys.Control | Keys.OemPeriod, ToolStripCommandEnum.Settings },
      { Keys.Control | Keys.A, ToolStripCommandEnum.StartAll },
      { Keys.Control | Keys.G, ToolStripCommandEnum.Start },
      { Keys.Control | Keys.Q, ToolStripCommandEnum.Stop },
      { Keys.Control | Keys.Z, ToolStripCommandEnum.Undo },
      { Keys.Control | Keys.W, ToolStripCommandEnum.Wizard },
    };


    public static ToolStripCommandEnum Parse(string s)
    {
      foreach (ToolStripCommandEnum c in Enum.GetValues(typeof(ToolStripCommandEnum)))
      {
        // Matching is by suffix, so "toolStripOpen" yields Open, and the first enum value in
        // declaration order whose name ends the string wins.
        if (s.EndsWith(c.ToString()))
          return c;
      }
      // Strings that match no command throw here rather than returning a default.
      throw new NotImplementedException("No Command defined for string " + s);
    }
  }

  interface IToolStripReceiver
  {
    bool IsVisible(ToolStripCommandEnum command);
    bool IsEnabled(ToolStripCommandEnum command);
    void HandleCommand(ToolStripCommandEnum command);

    ToolStrip ToolStrip { get; }
  }

  static class ToolStripReceiverExtensions
  {
    public static void RefreshToolBar(this IToolStripReceiver receiver)
    {
      var lastWasSeparator = false;
      // A receiver without a toolbar is skipped silently.
      if (receiver.ToolStrip == null)
        return;
      foreach (ToolStripItem toolItem in receiver.ToolStrip.Items)
      {
        // A separator is shown only if a visible command item came since the previous separator.
        // For [A visible, sep, B hidden, sep, C], the first separator shows and the second hides,
        // and a leading separator stays hidden.
        if (toolItem is ToolStripSeparator separator)
        {
          separator.Visible = lastWasSeparator;
          lastWasSeparator = false;
          continue;
        }
        // Items with no command Tag are left as they are and do not count toward the separator
        // rule.
        if (toolItem.Tag is not ToolStripCommandEnum p)
          continue;
        if (!receiver.IsVisible(p))
        {
          toolItem.Visible = false;
          continue;
        }
        toolItem.Visible = true;
        toolItem.Enabled = receiver.IsEnabled(p);
        lastWasSeparator = true;
      }
    }

    public static Point GetPosition(this IToolStripReceiver receiver, ToolStripCommandEnum command)
    {
      foreach (ToolStripItem toolItem in receiver.ToolStrip.Items)
      {
        if (toolItem.Tag is ToolStripCommandEnum p && p == command)
          return receiver.ToolStrip.PointToScreen(new Point(toolItem.Bounds.Location.X, toolItem.Bounds.Location.Y + toolItem.Height));
      }
      // Point.Empty means no item carries this command.
      return Point.Empty;
    }
  }
}
