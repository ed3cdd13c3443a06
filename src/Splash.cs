using System;
using System.Drawing;
using System.Windows.Forms;

namespace Myelination
{
	/// <summary>
	/// The splash.jpg picture from the current directory, at its own size in the middle of the
	/// screen, closing itself after the given seconds.
	/// </summary>
	public class Splash : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Timer CloseTimer;

		public Splash(int Seconds)
		{
			System.Drawing.Image Picture = System.Drawing.Image.FromFile("splash.jpg");

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.BackgroundImage = Picture;
			this.ClientSize = Picture.Size;

			// A timer needs an interval of at least 1 ms, so 0 seconds closes at the first tick.
			this.CloseTimer = new System.Windows.Forms.Timer();
			this.CloseTimer.Interval = Math.Max(Seconds*1000, 1);
			this.CloseTimer.Tick += new EventHandler(this.CloseTimer_Tick);
			this.Load += new EventHandler(this.Splash_Load);
		}

		private void Splash_Load(object sender, System.EventArgs e)
		{
			this.CloseTimer.Start();
		}

		private void CloseTimer_Tick(object sender, System.EventArgs e)
		{
			this.CloseTimer.Stop();
			this.Close();
		}
	}
}
