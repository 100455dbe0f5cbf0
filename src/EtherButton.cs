using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EnchantedArmsPC {
  /// <summary>
  /// A button drawn in the theme: a primary button is filled with the accent, any other is
  /// outlined. A disabled button is dimmed, and a Selected one (the tab of the page shown) is
  /// highlighted in gold.
  /// </summary>
  sealed class EtherButton : Button {
    readonly bool primary;
    internal bool Selected;

    public EtherButton(bool primary) {
      this.primary = primary;
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
        ControlStyles.SupportsTransparentBackColor, true);
      FlatStyle = FlatStyle.Flat;
      BackColor = Color.Transparent;
      ForeColor = Theme.Text;
      Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
      Color edge = !Enabled ? Color.FromArgb(70, Theme.Text) : Selected ? Theme.Gold : Theme.Accent;
      Color fill = !Enabled ? Color.FromArgb(primary ? 60 : 0, Theme.Panel)
        : primary ? Theme.Accent : Selected ? Color.FromArgb(200, Theme.Panel) : Color.FromArgb(110, Theme.Background);
      Color text = !Enabled ? Color.FromArgb(110, Theme.Text) : primary ? Theme.Background : Selected ? Theme.Gold : Theme.Text;
      using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, bounds);
      using (var pen = new Pen(edge, Selected ? 2f : 1f)) g.DrawRectangle(pen, bounds);
      TextRenderer.DrawText(g, Text, Font, bounds, text,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
  }
}
