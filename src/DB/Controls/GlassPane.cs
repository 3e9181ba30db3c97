/*
 * Lays a borderless, click-through, non-activating window over a control's screen rectangle so
 * content can be drawn above it. The background is filled with the transparency key color, so only
 * what is drawn on top shows. Each time the pane is shown or activated, it re-reads the control's
 * screen bounds and hooks the host form's LocationChanged so the pane follows moves. It then makes
 * that form its owner and hands focus back to the control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PRIVARA.PRIVARAForms;

[DesignerCategory("")]
internal class GlassPane : Form
{
    protected override bool ShowWithoutActivation => true;
    internal GlassPane(Control c)
    {
        Font = c.Font;
        control = c;
		SetStyle(ControlStyles.SupportsTransparentBackColor, value: true);
		Enabled = false;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        // Keeping TransparencyKey equal to BackColor makes the whole background see-through;
        // OnBackColorChanged repeats this whenever the color changes.
        TransparencyKey = BackColor;
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        TransparencyKey = BackColor;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        TopMost = true;
        Enabled = false;
        OnLocationChanged(this, e);
        // This must come after the OnLocationChanged call, which is what sets form to the
        // control's form.
        Owner = form;
        control.Focus();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        TopMost = true;
        Enabled = false;
        OnLocationChanged(this, e);
        Owner = form;
        control.Focus();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            p.ExStyle |= 0x20;  //WS_EX_TRANSPARENT
            p.ExStyle |= 0x08000000;    //WS_EX_NOACTIVATE
            return p;
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(TransparencyKey);
    }

    private void OnLocationChanged(object sender, EventArgs e)
    {
        Form? c = control.FindForm();
        if (c == null)
            return;

        // Each new host form is hooked once, so its later moves reposition the pane.
        if (form != c)
        {
            form = c;
            form.LocationChanged += new(OnLocationChanged);
        }

        Point p = control.PointToScreen(Point.Empty);
        // A control at screen (100, 200) that is 50 by 20 gives corners (100, 200) and (150, 220),
        // and so a pane of 50 by 20.
        Point pControl = control.PointToScreen(new(control.Width, control.Height));

        Location = p;
        Size = new Size(pControl.X - p.X, pControl.Y - p.Y);
    }

    #region private fields
    private readonly Control control;
    private Form form = null!;
    #endregion private fields
}
