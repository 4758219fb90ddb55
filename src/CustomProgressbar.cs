using System;
using System.Windows.Forms;
using System.Drawing;

namespace CalroVex {
    /// <summary>
    /// Progress-bar waarom informatie van de testcases wordt weergegeven.
    /// </summary>
	public class CustomProgressBar : ProgressBar {
        /// <summary>
        /// Overschrijf de huidige operatie (Load, Test...) om deze op het scherm weer te geven.
        /// </summary>
		public string CustomText { get; set; }

		public CustomProgressBar() {
			// UserPaint is required for OnPaint to run instead of native drawing; double buffering
			// stops flicker as text is redrawn over progress.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Rectangle rect = ClientRectangle;
			Graphics g = e.Graphics;

			ProgressBarRenderer.DrawHorizontalBar(g, rect);
			// Chunks are drawn inside the 3-pixel border of the bar frame.
			rect.Inflate(-3, -3);
			if (Value > 0) {
                // The fill width scales with Value/Maximum: at 50 of 100 over 326 pixels it draws
                // 163 pixels.
                Rectangle clip = new Rectangle(rect.X, rect.Y, (int)Math.Round(((float)Value / Maximum) * rect.Width), rect.Height);
				ProgressBarRenderer.DrawHorizontalChunks(g, clip);
			}

			// CustomText can be null before it is first set; the text is centred on the whole
			// control, not the inner rectangle.
			using (Font f = new Font(FontFamily.GenericSerif, 10)) {
				SizeF len = g.MeasureString(CustomText, f);
				Point location = new Point(Convert.ToInt32((Width / 2) - len.Width / 2), Convert.ToInt32((Height / 2) - len.Height / 2));
				g.DrawString(CustomText, f, Brushes.Red, location);
			}
		}
	}
}
