using System.Drawing;
using System.Windows.Forms;

namespace EnchantedArmsPC {
  /// <summary>
  /// The launcher's look, taken from EtherBackdrop's palette: a deep blue night, its teal light and
  /// the gold of the rails.
  /// </summary>
  static class Theme {
    internal static readonly Color Background = Color.FromArgb(7, 16, 29);
    internal static readonly Color Panel = Color.FromArgb(17, 43, 63);
    internal static readonly Color Accent = Color.FromArgb(96, 206, 210);
    internal static readonly Color Gold = Color.FromArgb(196, 174, 126);
    internal static readonly Color Text = Color.FromArgb(226, 236, 238);

    internal static void Window(Form form) {
      form.BackColor = Background;
      form.ForeColor = Text;
      form.Font = new Font("Segoe UI", 9.5F);
    }

    /// <summary>
    /// The background is transparent so that the backdrop art shows through on the launcher. The
    /// text wraps inside width.
    /// </summary>
    internal static Label Label(string text, int width) {
      return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
        ForeColor = Text, BackColor = Color.Transparent };
    }

    internal static Label Heading(string text) {
      return new Label { Text = text, AutoSize = true, ForeColor = Gold, BackColor = Color.Transparent,
        Font = new Font("Segoe UI Semibold", 15F), Margin = new Padding(0, 6, 0, 10) };
    }

    internal static EtherButton Button(string text, int width, bool primary) {
      return new EtherButton(primary) { Text = text, Width = width, Height = 38 };
    }

    internal static ComboBox Choice(int width, params string[] items) {
      var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Width = width,
        BackColor = Panel, ForeColor = Text };
      choice.Items.AddRange(items);
      return choice;
    }

    /// <summary>
    /// Draws the text letter by letter, each letter tracking pixels after the last. Trailing spaces
    /// are measured, so spaced-out lettering keeps its gaps.
    /// </summary>
    internal static void Tracked(Graphics g, string text, Font font, Brush brush, float x, float y, float tracking) {
      using (var format = (StringFormat)StringFormat.GenericTypographic.Clone()) {
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        foreach (char letter in text) {
          string one = letter.ToString();
          g.DrawString(one, font, brush, x, y, format);
          x += g.MeasureString(one, font, PointF.Empty, format).Width + tracking;
        }
      }
    }
  }
}
