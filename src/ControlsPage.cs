/*
 * A settings page for keyboard and controller bindings, stick dead zones, camera response, mouse
 * sensitivity and three camera and trigger options, laid out as rows of label, keyboard field and
 * controller choice. Keyboard fields are read-only and are filled by capturing a key press. The
 * changing flag is shared between LoadValues and the choice handlers so that selections made by
 * code skip the swap logic. LoadValues and ReadValues copy between the controls and a Preferences
 * object, each calling NormalizeControls.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace EnchantedArmsPC {
    internal sealed class ControlsPage : UserControl {
        private static CheckBox Check(string text) { return new CheckBox { Text = text, AutoSize = true, ForeColor = Theme.Text }; }
        private static NumericUpDown Number(int min, int max) { return new NumericUpDown { Minimum = min, Maximum = max, Width = 90, BackColor = Theme.Panel, ForeColor = Theme.Text }; }

        /// <summary>
        /// One field per entry of Preferences.ControlNames; pads covers only the first 14, and
        /// index i in both arrays refers to the same control.
        /// </summary>
        private readonly TextBox[] keys = new TextBox[Preferences.ControlNames.Length];
        private readonly ComboBox[] pads = new ComboBox[14];

        private readonly NumericUpDown left = Number(0, 40);
        private readonly NumericUpDown right = Number(0, 40);
        private readonly NumericUpDown response = Number(25, 200);
        private readonly NumericUpDown mouseSpeed = Number(1, 1000);
        private readonly CheckBox invert = Check("Invert camera Y");
        private readonly CheckBox mouse = Check("Mouse camera · F2 releases/captures mouse");
        private readonly CheckBox swap = Check("Swap controller triggers");
        /// <summary>
        /// Set while selections are changed by code, so the SelectedIndexChanged handler does not
        /// react to them.
        /// </summary>
        private bool changing;
        public ControlsPage() {
            AutoSize = true; Dock = DockStyle.Top; BackColor = Theme.Background;
            TableLayoutPanel grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 3, Padding = new Padding(6, 0, 2, 12) };
            Controls.Add(grid);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            grid.Controls.Add(Theme.Heading("Your controls"), 0, grid.RowCount++); grid.SetColumnSpan(grid.Controls[grid.Controls.Count - 1], 3);
            // Adds one grid row: the label in column 0, a in column 1 and, when given, b in column
            // 2.
            Action<string, Control, Control> row = (name, a, b) => { int r = grid.RowCount++; grid.Controls.Add(Theme.Label(name, 135), 0, r); grid.Controls.Add(a, 1, r); if (b != null) grid.Controls.Add(b, 2, r); };
            row("Button", Theme.Label("Keyboard", 165), Theme.Label("Controller", 150));
            for (int i = 0; i < keys.Length; i++) {
                int index = i;
                keys[i] = new TextBox { Width = 165, BackColor = Theme.Panel, ForeColor = Theme.Text, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
                // Marking every key as an input key lets arrows, Tab and similar keys reach
                // KeyDown instead of moving focus.
                keys[i].PreviewKeyDown += (s, e) => { e.IsInputKey = true; };
                keys[i].KeyDown += (s, e) => {
                    e.SuppressKeyPress = true; string key = KeyName(e.KeyCode); if (key == null) return;
                    // Delete clears the binding; any other key gets its modifiers in the fixed
                    // order Ctrl, Alt, Shift, and a combination ValidBinding rejects leaves the
                    // field unchanged.
                    if (e.KeyCode == Keys.Delete) key = "";
                    else key = (e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "") + (e.Shift ? "Shift+" : "") + key;
                    if (Preferences.ValidBinding(key)) keys[index].Text = key;
                };
                if (i < 14) {
                    pads[i] = Theme.Choice(150, Preferences.ControlNames.Take(14).ToArray());
                    pads[i].SelectedIndexChanged += (s, e) => {
                        if (changing) return;
                        int selected = pads[index].SelectedIndex;
                        // If another choice already shows the new button, it moves to the lowest
                        // button index no choice holds. Example: A changes from 3 to 5 while B
                        // holds 5; now 3 is unused, so B takes 3 and each button is again held
                        // once.
                        int other = Array.FindIndex(pads, c => !ReferenceEquals(c, pads[index]) && c.SelectedIndex == selected);
                        if (other < 0) return;
                        int free = Enumerable.Range(0, 14).First(n => !pads.Any(c => c.SelectedIndex == n));
                        changing = true; pads[other].SelectedIndex = free; changing = false;
                    };
                }
                row(Preferences.ControlNames[i], keys[i], i < 14 ? pads[i] : null);
            }
            row("Left dead zone %", left, null); row("Right dead zone %", right, null); row("Camera response %", response, null); row("Mouse sensitivity %", mouseSpeed, null);
            foreach (CheckBox box in new[] { invert, mouse, swap }) { int r = grid.RowCount++; grid.Controls.Add(box, 0, r); grid.SetColumnSpan(box, 3); }
            int note = grid.RowCount++; Label hint = Theme.Label("Click a keyboard field and press a key combination. Delete clears it. F2/F6/F8 stay reserved. Controller remaps swap assignments automatically. Camera response changes stick input within the game's limits.", 465);
            grid.Controls.Add(hint, 0, note); grid.SetColumnSpan(hint, 3);
            EtherButton reset = Theme.Button("Reset controls", 180, false); int rr = grid.RowCount++; grid.Controls.Add(reset, 0, rr); grid.SetColumnSpan(reset, 3); reset.Click += (s, e) => LoadValues(new Preferences());
        }

        private static string KeyName(Keys key) {
            int code = (int)key;
            // Letters and digits map through their key codes 65–90 and 48–57 to the character
            // itself, so Keys.A gives "A"; 112–135 give F1–F24, e.g. 113 gives F2, and 96–105 give
            // Numpad0–Numpad9.
            if ((code >= 65 && code <= 90) || (code >= 48 && code <= 57)) return ((char)code).ToString();
            if (code >= 112 && code <= 135) return "F" + (code - 111);
            if (code >= 96 && code <= 105) return "Numpad" + (code - 96);
            switch (key) {
                case Keys.Back: return "Backspace"; case Keys.Return: return "Return"; case Keys.Prior: return "PageUp"; case Keys.Next: return "PageDown";
                case Keys.OemSemicolon: return "Semicolon"; case Keys.OemQuotes: return "Quote"; case Keys.Oemcomma: return "Comma"; case Keys.OemPeriod: return "Period";
                case Keys.OemQuestion: return "Slash"; case Keys.OemPipe: return "Backslash"; case Keys.OemMinus: return "Minus"; case Keys.Oemplus: return "Plus";
                case Keys.OemOpenBrackets: return "LBracket"; case Keys.OemCloseBrackets: return "RBracket"; case Keys.Oemtilde: return "Backtick";
            }
            // Other keys fall back to the enum name, returned only if ValidBinding accepts it;
            // null tells the KeyDown handler to ignore the key.
            string name = key.ToString(); return Preferences.ValidBinding(name) ? name : null;
        }

        internal void LoadValues(Preferences p) {
            // Normalizes p in place before reading it, and holds changing so filling the choices
            // one by one does not trigger swaps between half-loaded values.
            p.NormalizeControls(); changing = true;
            for (int i = 0; i < keys.Length; i++) keys[i].Text = p.Keys[i];
            for (int i = 0; i < 14; i++) pads[i].SelectedIndex = p.PadButtons[i];
            changing = false;
            left.Value = p.LeftDeadzone; right.Value = p.RightDeadzone; response.Value = p.CameraResponse; mouseSpeed.Value = p.MouseSensitivity;
            invert.Checked = p.InvertCameraY; mouse.Checked = p.MouseCamera; swap.Checked = p.SwapTriggers;
        }
        internal void ReadValues(Preferences p) {
            // Writes every field straight into p and only then calls NormalizeControls, so the
            // normalization acts on the stored values.
            p.Keys = keys.Select(c => c.Text).ToArray(); p.PadButtons = pads.Select(c => c.SelectedIndex).ToArray();
            p.LeftDeadzone = (int)left.Value; p.RightDeadzone = (int)right.Value; p.CameraResponse = (int)response.Value; p.MouseSensitivity = (int)mouseSpeed.Value;
            p.InvertCameraY = invert.Checked; p.MouseCamera = mouse.Checked; p.SwapTriggers = swap.Checked; p.NormalizeControls();
        }
    }
}
