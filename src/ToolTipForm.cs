using System;
using System.Drawing;
using System.Windows.Forms;

namespace Myelination
{
	/// <summary>
	/// A note over one grid cell of HolderForm: a borderless window that HolderForm places in
	/// screen coordinates over the cell's lower third, or over the whole cell when Big.
	/// </summary>
	public class ToolTipForm : System.Windows.Forms.Form
	{
		private HolderForm ParForm;
		private System.Windows.Forms.Label NoteText;
		private bool WantVisible;

		/// <summary>
		/// The cell that the shared note belongs to.
		/// </summary>
		public int Index;
		public bool WholeOnly;

		public ToolTipForm(HolderForm ParForm)
		{
			this.ParForm = ParForm;

			this.NoteText = new System.Windows.Forms.Label();
			this.NoteText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.NoteText.MouseUp += new MouseEventHandler(this.Note_MouseUp);

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.BackColor = System.Drawing.Color.LightYellow;
			this.Owner = ParForm;
			this.Controls.Add(this.NoteText);
			this.MouseUp += new MouseEventHandler(this.Note_MouseUp);
		}

		/// <summary>
		/// With whole comments only, a note with text fills its whole cell.
		/// </summary>
		public bool Big
		{
			get { return this.WholeOnly && (this.NoteText.Text.Length > 0); }
		}

		public bool Active
		{
			get { return Form.ActiveForm == this; }
		}

		protected override bool ShowWithoutActivation
		{
			get { return true; }
		}

		/// <summary>
		/// A popup without a caption: the window manager does not take the note as a window of
		/// its own, so showing it does not move the focus away from HolderForm.
		/// </summary>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams Params = base.CreateParams;
				Params.Style |= unchecked((int)0x80000000);
				return Params;
			}
		}

		public void SetText(string Text)
		{
			this.NoteText.Text = Text;
			this.SetVisible(this.WantVisible);
		}

		/// <summary>
		/// The note is on screen while it is wanted and has text.
		/// </summary>
		public void SetVisible(bool NewVisible)
		{
			this.WantVisible = NewVisible;
			this.Visible = NewVisible && (this.NoteText.Text.Length > 0);
		}

		/// <summary>
		/// The font grows with the note as the cell caption's does in HolderForm.Pics_Paint. It is
		/// made again only when its size changes, since every scroll step places the notes.
		/// </summary>
		public void UpdateFont()
		{
			float Size = 5+this.Width/40f;
			if ((this.NoteText.Font.Name != "Arial") || (this.NoteText.Font.Size != Size))
				this.NoteText.Font = new System.Drawing.Font("Arial", Size);
		}

		private void Note_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			this.ParForm.Pics_MouseUp(this, e);
		}
	}
}
