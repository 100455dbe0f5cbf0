/*
 * A settings page of three check boxes for the HP, EP and random-battle cheats, stacked in a
 * one-column grid between a heading and a note. LoadValues copies a Preferences object into the
 * boxes and ReadValues copies the boxes back, so the owner loads before showing the page and reads
 * when it keeps the settings.
 */
using System.Windows.Forms;

namespace EnchantedArmsPC {
    internal sealed class CheatsPage : UserControl {
        private static CheckBox Check(string text) { return new CheckBox { Text = text, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 9, 0, 9) }; }

        private readonly CheckBox health = Check("Infinite HP");
        private readonly CheckBox energy = Check("Infinite EP");
        private readonly CheckBox battles = Check("No random battles");
        public CheatsPage() {
            AutoSize = true; Dock = DockStyle.Top; BackColor = Theme.Background;
            TableLayoutPanel grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Padding = new Padding(6, 0, 2, 12) };
            Controls.Add(grid);
            grid.Controls.Add(Theme.Heading("Cheats"), 0, grid.RowCount++);
            // Each RowCount++ both reserves a new row and yields its index, so the boxes appear in
            // the order listed.
            foreach (CheckBox box in new[] { health, energy, battles }) grid.Controls.Add(box, 0, grid.RowCount++);
            grid.Controls.Add(Theme.Label("Cheats apply the next time you play. They need the current game build: rebuild your game in Settings → Game if they have no effect.", 465), 0, grid.RowCount++);
        }

        internal void LoadValues(Preferences p) {
            health.Checked = p.InfiniteHealth; energy.Checked = p.InfiniteEnergy; battles.Checked = p.NoRandomBattles;
        }
        internal void ReadValues(Preferences p) {
            p.InfiniteHealth = health.Checked; p.InfiniteEnergy = energy.Checked; p.NoRandomBattles = battles.Checked;
        }
    }
}
