/*
 * Draws a thin custom progress bar with two modes: a determinate fill proportional to Value out of
 * 1000, and, while IsBusy is set, a gradient block that a timer slides across the bar. Setting
 * either property repaints the bar, and IsBusy also starts or stops the timer.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ElteRo.Launcher;

internal sealed class LauncherProgressBar : Control
{
    private readonly System.Windows.Forms.Timer _animationTimer;
    private int _value;
    private int _animationOffset;
    private bool _isBusy;

    [DefaultValue(0)]
    public int Value
    {
        get => _value;
        // Clamped to 0..1000, so a value of 500 fills half the width.
        set { _value = Math.Clamp(value, 0, 1000); Invalidate(); }
    }

    [DefaultValue(false)]
    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; _animationTimer.Enabled = value; Invalidate(); }
    }

    public LauncherProgressBar()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Every 28 ms the offset moves 9 pixels and wraps at Width + 120, which is 450 on a
        // 330-pixel bar. Math.Max avoids a modulo by zero when the width is 0.
        _animationTimer = new System.Windows.Forms.Timer { Interval = 28 };
        _animationTimer.Tick += (_, _) => { _animationOffset = (_animationOffset + 9) % Math.Max(1, Width + 120); Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var background = new SolidBrush(Color.FromArgb(48, 55, 61));
        e.Graphics.FillRectangle(background, ClientRectangle);
        // The busy block is the larger of 80 pixels and a quarter of the width, and its right edge
        // sits at the offset, so it slides in from the left edge.
        var rect = _isBusy
            ? new Rectangle(_animationOffset - Math.Max(80, Width / 4), 0, Math.Max(80, Width / 4), Height)
            : new Rectangle(0, 0, (int)(Width * (_value / 1000F)), Height);
        if (rect.Width > 0 && rect.Height > 0)
        {
            using var fill = new LinearGradientBrush(rect, Color.FromArgb(125, 16, 20), Color.FromArgb(242, 178, 64), LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(fill, rect);
        }
        using var pen = new Pen(Color.FromArgb(116, 89, 43));
        e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
    }

    /// <summary>
    /// The timer is disposed with the control so it stops raising ticks.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _animationTimer.Dispose();
        base.Dispose(disposing);
    }
}
