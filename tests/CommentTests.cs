/*
 * Tests how notes written as .txt files beside case, series and slice folders appear in the
 * viewer's comment modes. MakeNotedCases builds two noted cases, and Notes turns the note boxes of
 * cells 0 and 1 into one string. Each test starts the viewer with option lines, then clicks menu
 * items or calls the private mouse handlers and checks the note boxes, pictures and cells.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	[TestFixture]
	public class CommentTests : ViewerTest
	{
		/// <summary>
		/// Delta gets a case note and Alpha's first Ax T1 slice gets a slice note; Alpha's second
		/// Ax T1 slice and its Sag T2 slice get none, which gives the tests their empty boxes.
		/// </summary>
		private void MakeNotedCases()
		{
			this.Slices("!5d_Delta", "Ax T1", "0001", "0002");
			this.Note("5d_Delta.txt", "delta case");
			this.Slices("!3m_Alpha", "Ax T1", "0001", "0002");
			this.Slices("!3m_Alpha", "Sag T2", "0001");
			this.Note("!3m_Alpha/Ax T1/0001.txt", "alpha one");
		}

		private string Notes()
		{
			// Each cell adds its note text if its box is visible, else "-", then "|", so two
			// hidden boxes give "-|-|".
			string Shown = "";
			for (int i=0; i<2; i++)
				Shown += (this.Form.ToolTipAll[i].Visible ? this.NoteText(this.Form.ToolTipAll[i]) : "-") + "|";
			return Shown;
		}

		[Test]
		public void CommentModesShowTheNotes()
		{
			this.MakeNotedCases();
			this.Start("DisplayMode=2x1", "StartSeries=Ax T1", "CommentMode=None");
			Assert.AreEqual("-|-|", this.Notes());

			this.Item("MultiComments").PerformClick();
			Assert.AreEqual("All Comments", this.Item("CommentModeItem").Text);
			Assert.AreEqual("delta case|alpha one|", this.Notes());
			Assert.AreSame(this.Form, System.Windows.Forms.Form.ActiveForm, "showing a note keeps the focus");
			// After the press and one wheel notch, Alpha's cell shows a slice without a note while
			// Delta's case note still shows.
			this.Call("Pics_MouseDown", this.Pics(0), this.Mouse(MouseButtons.Left, 10, 0));
			this.Call("Pics_MouseWheel", this.Pics(0), this.Mouse(MouseButtons.None, 0, -120));
			Assert.AreEqual("delta case|-|", this.Notes(), "Alpha's second slice has no note");

			this.Item("WholeComments").PerformClick();
			// In Whole mode the noted cell's box is big and covers more than half the picture's
			// height.
			Assert.IsTrue(this.Form.ToolTipAll[0].Big);
			Assert.IsFalse(this.Pics(0).Visible, "a whole note hides its image");
			Assert.Greater(this.Form.ToolTipAll[0].Height, this.Pics(0).Height / 2);
			Assert.IsTrue(this.Pics(1).Visible, "a slice without a note keeps its image");

			this.Item("NoComments").PerformClick();
			Assert.AreEqual("-|-|", this.Notes());
			Assert.IsTrue(this.Pics(0).Visible);

			this.Item("SingleComments").PerformClick();
			// Single mode shows one shared box on entering a picture, and its Index names the cell
			// it belongs to.
			this.Call("Pics_MouseEnter", this.Pics(0), EventArgs.Empty);
			Assert.IsTrue(this.Form.ToolTip.Visible);
			Assert.AreEqual("delta case", this.NoteText(this.Form.ToolTip));
			Assert.AreEqual(0, this.Form.ToolTip.Index);
		}

		[Test]
		public void SeriesChosenFromANoteGoesToItsCell()
		{
			this.MakeNotedCases();
			// Case mode with two start series and Alpha selected puts Alpha in both cells.
			this.Start("DisplayMode=2x1", "SeriesMode=CaseMode", "StartSeries=Ax T1,Ax T1", "CommentMode=All");
			this.List.Items[1].Selected = true;
			Application.DoEvents();
			this.Call("Pics_MouseDown", this.Pics(0), this.Mouse(MouseButtons.Left, 10, 0));
			Assert.AreEqual("alpha one", this.NoteText(this.Form.ToolTipAll[1]));

			// A real right-click on cell 1's note, then a click on the menu's second item.
			Point At = this.Form.ToolTipAll[1].PointToScreen(new Point(10, 10));
			// The clicks go through the desktop with xdotool after short sleeps, so the menu opens
			// from the note box itself; the second click lands 20 right and 30 below the
			// right-click point.
			System.Diagnostics.Process.Start("sh", "-c 'sleep 0.3; xdotool mousemove " + At.X + " " + At.Y + " click 3; sleep 2; xdotool mousemove " + (At.X+20) + " " + (At.Y+30) + " sleep 0.3 click 1'");
			// Four seconds of message pumping outlasts the 0.3 + 2 + 0.3 seconds of sleeps, so
			// both clicks are handled before the check.
			this.Pump(4000);

			// Only cell 1, whose note was clicked, takes the chosen Sag T2; cell 0 keeps Ax T1.
			Assert.AreEqual("Alpha/Ax T1/0001 Alpha/Sag T2/0001", this.Cell(0) + " " + this.Cell(1));
		}
	}
}
