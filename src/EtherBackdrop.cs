/*
 * Paints a decorative panel background: a gradient field, a ringed emblem with a faceted crystal,
 * a title block and scattered dust. The artwork is drawn once into a cached bitmap the size of the
 * client area and only redrawn when that size changes, so ordinary repaints just copy the bitmap.
 * All shapes are laid out in a fixed 1000×620 design space that is stretched, not uniformly, to
 * the panel's current width and height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace EnchantedArmsPC {
  sealed class EtherBackdrop : Panel {
    Bitmap artwork;
    public EtherBackdrop() {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Theme.Background;
    }

    /// <summary>
    /// The size comparison drives the cache: after a resize, ResizeRedraw forces a repaint, the
    /// sizes differ, and the old bitmap is disposed before a new one replaces it. A zero-sized
    /// panel returns early because a Bitmap cannot be created with zero width or height.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
      if (Width < 1 || Height < 1) return;
      if (artwork == null || artwork.Size != ClientSize) {
        if (artwork != null) artwork.Dispose();
        artwork = new Bitmap(Width, Height);
        using (var g = Graphics.FromImage(artwork)) DrawArtwork(g);
      }
      e.Graphics.DrawImageUnscaled(artwork, 0, 0);
    }

    /// <summary>
    /// The cached bitmap is disposed only on the managed path and cleared so a later paint would
    /// rebuild it instead of using a disposed image.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && artwork != null) {
        artwork.Dispose();
        artwork = null;
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Saves the incoming graphics state and restores it at the end, so the caller's Graphics keeps
    /// its original transform.
    /// </summary>
    void DrawArtwork(Graphics g) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
      var saved = g.Save();
      g.ScaleTransform(Width / 1000f, Height / 620f);

      using (var bg = new LinearGradientBrush(new Rectangle(0, 0, 1000, 620),
          Color.FromArgb(7, 16, 29), Color.FromArgb(17, 43, 63), 24)) {
        g.FillRectangle(bg, 0, 0, 1000, 620);
      }
      using (var halo = new GraphicsPath()) {
        halo.AddEllipse(440, -50, 570, 640);
        using (var b = new PathGradientBrush(halo)) {
          b.CenterColor = Color.FromArgb(58, 43, 140, 160);
          b.SurroundColors = new[] { Color.FromArgb(0, 10, 30, 46) };
          g.FillPath(b, halo);
        }
      }
      using (var matrix = new Pen(Color.FromArgb(13, 130, 204, 216))) {
        // Each line rises 620 units across 620 units, a 45° diagonal in design space; starting at
        // -620 lets the first line end at the top-left corner so the left edge is covered.
        for (int x = -620; x < 1400; x += 44) g.DrawLine(matrix, x, 620, x + 620, 0);
      }

      // Moves the origin to the emblem's centre; every ring, tick, arc and crystal point below is
      // relative to it.
      g.TranslateTransform(752, 293);
      using (var line = new Pen(Color.FromArgb(45, 142, 218, 219), 1f)) {
        foreach (var r in new[] { 133, 151, 184, 212, 225 }) g.DrawEllipse(line, -r, -r, r * 2, r * 2);
        // 96 ticks at π/48 (3.75°) apart; every 8th tick, 12 in all, starts at radius 199 instead
        // of 207, making it longer, and all end at 218.
        for (int i = 0; i < 96; i++) {
          double a = i * Math.PI / 48.0;
          float from = i % 8 == 0 ? 199 : 207;
          g.DrawLine(line, (float)Math.Cos(a) * from, (float)Math.Sin(a) * from,
            (float)Math.Cos(a) * 218, (float)Math.Sin(a) * 218);
        }
      }
      using (var gold = new Pen(Color.FromArgb(128, 196, 174, 126), 2f)) {
        g.DrawArc(gold, -184, -184, 368, 368, 215, 85);
        g.DrawArc(gold, -184, -184, 368, 368, 35, 40);
      }
      for (int i = 0; i < 8; i++) {
        // Each diamond needs its own rotation, so the state is saved and restored per iteration;
        // otherwise the rotations would accumulate.
        var saved2 = g.Save();
        g.RotateTransform(i * 45f + 22.5f);
        using (var p = new Pen(Color.FromArgb(75, Theme.Accent), 1f))
          g.DrawPolygon(p, new[] { new PointF(0, -166), new PointF(7, -153), new PointF(0, -140), new PointF(-7, -153) });
        g.Restore(saved2);
      }

      var top = new PointF(0, -132);
      var left = new PointF(-70, -9);
      var right = new PointF(61, 12);
      var bottom = new PointF(-6, 130);
      // The centre point is slightly off the origin and splits the crystal into lit, shadowed and
      // faceted triangles drawn over the gradient fill.
      var center = new PointF(-5, -7);
      using (var blade = new LinearGradientBrush(new Rectangle(-80, -140, 160, 280),
          Color.FromArgb(160, 226, 233), Color.FromArgb(25, 80, 117), 18f)) {
        g.FillPolygon(blade, new[] { top, left, bottom, right });
      }
      using (var light = new SolidBrush(Color.FromArgb(192, 190, 241, 241)))
        g.FillPolygon(light, new[] { top, left, center });
      using (var shadow = new SolidBrush(Color.FromArgb(170, 15, 61, 96)))
        g.FillPolygon(shadow, new[] { center, left, bottom });
      using (var facet = new SolidBrush(Color.FromArgb(90, 216, 255, 251)))
        g.FillPolygon(facet, new[] { center, right, bottom });
      using (var edge = new Pen(Color.FromArgb(190, 186, 246, 243), 1f)) {
        g.DrawPolygon(edge, new[] { top, left, bottom, right });
        g.DrawLine(edge, top, center);
        g.DrawLine(edge, center, bottom);
        g.DrawLine(edge, left, right);
      }

      // Drops the emblem's translation and reapplies only the scale, so the overlays below use
      // plain design-space coordinates again.
      g.ResetTransform();
      g.ScaleTransform(Width / 1000f, Height / 620f);
      // At angle 0 the gradient runs from nearly opaque on the left to transparent on the right,
      // darkening the side behind the title text.
      using (var vignette = new LinearGradientBrush(new Rectangle(0, 0, 1000, 620),
          Color.FromArgb(245, 8, 18, 31), Color.FromArgb(0, 8, 18, 31), 0f)) {
        g.FillRectangle(vignette, 0, 0, 1000, 620);
      }
      using (var rail = new Pen(Color.FromArgb(44, Theme.Gold))) {
        g.DrawLine(rail, 40, 32, 960, 32);
        g.DrawLine(rail, 40, 570, 960, 570);
      }
      using (var title = new LinearGradientBrush(new RectangleF(50, 100, 440, 190),
          Color.FromArgb(246, 245, 226), Color.FromArgb(133, 190, 206), 90f)) {
        using (var ether = new Font("Palatino Linotype", 34, FontStyle.Regular, GraphicsUnit.Pixel))
          Theme.Tracked(g, "ENCHANTED", ether, title, 108 - 56, 113, 6);
        using (var arms = new Font("Palatino Linotype", 98, FontStyle.Regular, GraphicsUnit.Pixel))
          Theme.Tracked(g, "ARMS", arms, title, 47, 147, 12);
      }
      using (var edition = new SolidBrush(Theme.Gold)) {
        using (var small = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel))
          Theme.Tracked(g, "P C   E D I T I O N", small, edition, 58, 267, 2);
      }
      using (var dust = new SolidBrush(Color.FromArgb(114, Theme.Accent))) {
        // A fixed seed makes the dust positions identical on every rebuild; x stays in 540–959 and
        // y in 55–544, and every third dot is 2 units wide instead of 1.
        var rnd = new Random(5553);
        for (int i = 0; i < 35; i++) {
          float x = rnd.Next(540, 960), y = rnd.Next(55, 545);
          g.FillEllipse(dust, x, y, i % 3 == 0 ? 2 : 1, i % 3 == 0 ? 2 : 1);
        }
      }
      g.Restore(saved);
    }
  }
}
