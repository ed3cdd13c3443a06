using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	/// <summary>
	/// Makes a case set beside the test exe, starts HolderForm as Main does with a key that the
	/// licence check refuses, cancels the close that the refusal asks for and then runs what the
	/// start does after an accepted check. Every slice is a plain colour that names its case,
	/// series and number, so that a cell's image tells which slice it shows.
	/// </summary>
	public class ViewerTest
	{
		/// <summary>58 characters that the check refuses: listing digest, period and splash digest are zeros.</summary>
		protected const string RefusedHash = "0000000000000000000000000000000000000000000000000000000000";
		/// <summary>A refused key that marks no splash.</summary>
		protected const string NoSplashHash = "000000000000000000000000000000000000000000000000AD78BC9A00";

		protected HolderForm Form;
		protected string Root;
		protected bool ExitAsked;
		protected bool AllowExit;
		private Hashtable Labels;
		private ArrayList Made;

		[SetUp]
		public void MakeRoot()
		{
			this.Root = Path.GetDirectoryName(typeof(ViewerTest).Assembly.Location);
			this.Labels = new Hashtable();
			this.Made = new ArrayList();
			this.ExitAsked = false;
			this.AllowExit = false;
		}

		[TearDown]
		public void RemoveAll()
		{
			if (this.Form != null)
			{
				this.Form.ToolTip.Dispose();
				foreach (Form Note in this.Form.ToolTipAll)
					Note.Dispose();
				if (this.Form.InitSplash != null)
					this.Form.InitSplash.Dispose();
				this.Form.Dispose();
				this.Form = null;
			}
			Application.DoEvents();
			foreach (string Made in this.Made)
			{
				if (Directory.Exists(Made))
					Directory.Delete(Made, true);
				else if (File.Exists(Made))
					File.Delete(Made);
			}
		}

		/// <summary>Writes the slices Numbers (such as "0001", "0003-A") of one series.</summary>
		protected void Slices(string Case, string Series, params string[] Numbers)
		{
			string Dir = Path.Combine(Path.Combine(this.Root, Case), Series);
			Directory.CreateDirectory(Dir);
			this.Remember(Path.Combine(this.Root, Case));
			foreach (string Number in Numbers)
			{
				string Label = Case.TrimStart('!').Split('_')[1].Split('$')[0] + "/" + Series + "/" + Number;
				int Code = this.Labels.Count;
				Color Shade = Color.FromArgb(30 + (Code % 5) * 50, 30 + (Code / 5 % 5) * 50, 30 + (Code / 25) * 50);
				this.Labels[Label] = Shade;
				using (Bitmap Slice = new Bitmap(32, 32))
				{
					using (Graphics g = Graphics.FromImage(Slice))
						g.Clear(Shade);
					Slice.Save(Path.Combine(Dir, Number + ".jpg"), ImageFormat.Jpeg);
				}
			}
		}

		/// <summary>
		/// The usual case set. Standard list by age: Delta (5d), Alpha (3m), Gamma (2y); Beta (1y)
		/// is on the expanded list only.
		/// </summary>
		protected void MakeCases()
		{
			this.Slices("!3m_Alpha$Alfa", "Ax T1", "0001", "0002", "0003-A", "0004", "0005-B", "0006");
			this.Slices("!3m_Alpha$Alfa", "Sag T2", "0001", "0002", "0003");
			this.Slices("1y_Beta$Bravo", "Ax T1", "0001", "0002", "0003");
			this.Slices("!2y_Gamma", "Ax T1", "0001", "0002-A", "0003", "0004-B");
			this.Slices("!2y_Gamma", "Cor T2", "0001", "0002");
			this.Slices("!5d_Delta", "Ax T1", "0001", "0002");
		}

		/// <summary>Writes a text file at a path below the exe's folder.</summary>
		protected void Note(string RelPath, string Text)
		{
			string FullPath = Path.Combine(this.Root, RelPath);
			File.WriteAllText(FullPath, Text);
			this.Remember(FullPath);
		}

		protected string IniPath
		{
			get { return Application.ExecutablePath.Replace(".exe", ".ini"); }
		}

		protected void Remember(string FullPath)
		{
			if (!this.Made.Contains(FullPath))
				this.Made.Add(FullPath);
		}

		/// <summary>
		/// Writes the options file (Hash last, unless given) and starts HolderForm behind the
		/// refused check, pumping messages until the first activation has run.
		/// </summary>
		protected void Start(params string[] Options)
		{
			string Text = string.Join("\n", Options);
			if (Text.IndexOf("Hash=") < 0)
				Text += "\nHash=" + NoSplashHash;
			File.WriteAllText(this.IniPath, Text + "\n");
			this.Remember(this.IniPath);

			this.Form = new HolderForm();
			this.Form.FormClosing += new FormClosingEventHandler(this.Form_FormClosing);
			this.Form.Show();
			Assert.IsTrue(this.Form.QuitNow, "the check refuses the key");

			// What the start goes on to do after an accepted check.
			this.Form.UpdatePatientList();
			Application.DoEvents();
			this.Pics(0).Focus();
			this.Form.ResizeBoxes();

			DateTime Until = DateTime.Now.AddSeconds(10);
			while (!(bool)this.Get("Init") && DateTime.Now < Until)
				this.Pump(50);
			Assert.IsTrue((bool)this.Get("Init"), "the form is activated");
			this.Pump(200);
			Assert.IsTrue(this.ExitAsked, "the refused check asks the program to close");
		}

		private void Form_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.ApplicationExitCall)
			{
				this.ExitAsked = true;
				e.Cancel = !this.AllowExit;
			}
		}

		protected void Pump(int Milliseconds)
		{
			DateTime Until = DateTime.Now.AddMilliseconds(Milliseconds);
			do
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			while (DateTime.Now < Until);
		}

		protected object Get(string Name)
		{
			return typeof(HolderForm).GetField(Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Form);
		}

		protected object Call(string Name, params object[] Args)
		{
			return typeof(HolderForm).GetMethod(Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.Form, Args);
		}

		protected MenuItem Item(string Name)
		{
			return (MenuItem)this.Get(Name);
		}

		protected PictureBox Pics(int Index)
		{
			return ((PictureBox[])this.Get("Pics"))[Index];
		}

		protected ListView List
		{
			get { return (ListView)this.Get("PatientList"); }
		}

		protected string[] ListTexts()
		{
			string[] Texts = new string[this.List.Items.Count];
			for (int i=0; i<Texts.Length; i++)
				Texts[i] = this.List.Items[i].Text;
			return Texts;
		}

		/// <summary>The slice that cell Index shows, as "Case/Series/Number", or null when empty.</summary>
		protected string Cell(int Index)
		{
			Image Shown = this.Pics(Index).Image;
			if (Shown == null)
				return null;
			Color Got = ((Bitmap)Shown).GetPixel(Shown.Width/2, Shown.Height/2);
			string Best = null;
			int BestDist = int.MaxValue;
			foreach (DictionaryEntry Entry in this.Labels)
			{
				Color Want = (Color)Entry.Value;
				int Dist = Math.Abs(Want.R-Got.R) + Math.Abs(Want.G-Got.G) + Math.Abs(Want.B-Got.B);
				if (Dist < BestDist)
				{
					BestDist = Dist;
					Best = (string)Entry.Key;
				}
			}
			return Best;
		}

		protected string NoteText(ToolTipForm Note)
		{
			return ((Control)typeof(ToolTipForm).GetField("NoteText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Note)).Text;
		}

		protected MouseEventArgs Mouse(MouseButtons Button, int Y, int Delta)
		{
			return new MouseEventArgs(Button, 1, 10, Y, Delta);
		}

		/// <summary>Right-clicks a cell or note; a later Escape (again, should the menu open late) dismisses the series menu.</summary>
		protected void RightClick(object Target)
		{
			System.Diagnostics.Process.Start("sh", "-c 'sleep 1; xdotool key Escape; sleep 2; xdotool key Escape'");
			this.Form.Pics_MouseUp(Target, this.Mouse(MouseButtons.Right, 10, 0));
		}

		protected MenuItem SeriesItem(string Text)
		{
			foreach (MenuItem Item in ((ContextMenu)this.Get("SeriesMenu")).MenuItems)
				if (Item.Text == Text)
					return Item;
			return null;
		}
	}
}
