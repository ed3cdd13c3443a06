/*
 * Shows a borderless, always-on-top 5 by 5 grid of 20-pixel cells, where the user picks a column
 * and row count with the mouse. The grid starts from the parent form's NumX and NumY values. Each
 * mouse move sets the hovered counts and redraws the grid. Releasing the mouse closes the grid and
 * passes the counts to the parent's SetDisplayMode. Leaving the window closes it without making a
 * choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Myelination
{
	public class WndPicker : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;

		// Constructor

		public WndPicker( HolderForm ParForm )
		{
			this.ShowInTaskbar = false;
			this.TopMost = true;
			// The hovered counts start equal to the current ones, so the first draw shows the
			// current selection as hovered.
			this.NewX = this.CurX = ParForm.NumX;
			this.NewY = this.CurY = ParForm.NumY;
			InitializeComponent();

			this.ParForm = ParForm;
		}


		// Dispose Overriden to clean up the components.

		protected override void Dispose( bool disposing )
		{
			if( disposing ) 
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		// Required method for Designer support 
		// do not modify the contents of this method with the code editor.

		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(292, 268);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "WndPicker";
			this.Text = "WndPicker";
			this.Load += new System.EventHandler(this.WndPicker_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.WndPicker_Paint);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.WndPicker_MouseUp);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.WndPicker_MouseMove);
			this.MouseLeave += new System.EventHandler(this.WndPicker_MouseLeave);

		}

		private void WndPicker_Load(object sender, System.EventArgs e)
		{
			Redraw( );
		}

		private void WndPicker_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// Redraw sets the size, which a window manager that keeps windows wider answers with a
			// paint of the strip right of the grid alone; that strip needs no grid.
			if( e.ClipRectangle.Left < 101 )
			{
				Redraw( );
			}
		}

		private void WndPicker_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Each cell maps to a count: e.X = 45 gives 45/20+1 = 3. Position 100 would give 6, so
			// the value is clamped to the grid's 5 cells.
			this.NewX = e.X / 20 + 1;
			if( this.NewX > 5 )
			{
				this.NewX = 5;
			}

			this.NewY = e.Y / 20 + 1;
			if( this.NewY > 5 )
			{
				this.NewY = 5;
			}

			Redraw( );
		}

		private void WndPicker_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			this.Close( );

			// Only positive counts reach the parent.
			if( this.NewX > 0 && this.NewY > 0 )
			{
				this.ParForm.SetDisplayMode( NewX, NewY );
			}
		}

		/// <summary>
		/// Hovered cells are drawn light blue. This takes priority over the current selection in
		/// dark blue, and all other cells are gray.
		/// </summary>
		private void Redraw( )
		{
			Graphics grfx = Graphics.FromHwnd( this.Handle );

			Pen pen = new Pen( Color.Black, 1 );
			Brush UnselBrush = new SolidBrush( Color.Gray );
			Brush SelBrush = new SolidBrush( Color.DarkBlue );
			Brush NewSelBrush = new SolidBrush( Color.LightBlue );

			// 101 pixels fit five 20-pixel cells plus the outline that DrawRectangle puts at pixel
			// 100.
			this.Width = 101;
			this.Height = 101;

			for( int y = 0; y < 5; y++ )
			{
				for( int x = 0; x < 5; x++ )
				{
					if( x < this.NewX && y < this.NewY )
					{
						grfx.FillRectangle( NewSelBrush, x * 20, y * 20, 20, 20 );
					}
					else if( x < this.CurX && y < this.CurY )
					{
						grfx.FillRectangle( SelBrush, x * 20, y * 20, 20, 20 );
					}
					else
					{
						grfx.FillRectangle( UnselBrush, x * 20, y * 20, 20, 20 );
					}
					grfx.DrawRectangle( pen, x * 20, y * 20, 20, 20 );
				}
			}

			// The drawing objects are created on each call, so each call disposes them.
			grfx.Dispose( );
			pen.Dispose( );
			UnselBrush.Dispose( );
			SelBrush.Dispose( );
			NewSelBrush.Dispose( );

		}

		private void WndPicker_MouseLeave(object sender, System.EventArgs e)
		{
			this.Close( );
		}

		private HolderForm ParForm;
		private int CurX;
		private int CurY;
		private int NewX;
		private int NewY;
	}
}
