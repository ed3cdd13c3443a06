/*
 * Tests what the cells show: slices placed by number with their slice, series or case note, the
 * series menu's order and enabled items, how compare, case and sheet modes fill the cells,
 * scrolling by drag and wheel with and without linked sets, stepping between lettered levels, and
 * the window picker that sets the grid. Shown reads a cell's series from the private
 * WindowContents array to check its Regions.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	[TestFixture]
	public class ViewTests : ViewerTest
	{
		private HolderForm.stSeries Shown(int Index)
		{
			return ((HolderForm.stSeries[])this.Get("WindowContents"))[Index];
		}

		[Test]
		public void SeriesLoadsSlicesInNumberOrderWithTheirNotes()
		{
			// With 0002 and 0002-A both present, sheet mode shows 0002; no 0003 exists, so cell 2
			// stays empty.
			this.Slices("!3m_Alpha", "Ax T1", "0001", "0002-A", "0002", "0004-B");
			this.Slices("!3m_Alpha", "Sag T2", "0001");
			this.Slices("!3m_Alpha", "Cor T2");
			this.Note("!3m_Alpha/Ax T1/0001.txt", "slice note");
			this.Note("!3m_Alpha/Ax T1.txt", "series note");
			this.Note("3m_Alpha.txt", "case note");

			this.Start("DisplayMode=4x1", "SeriesMode=SheetMode", "StartSeries=Ax T1", "CommentMode=All");

			CollectionAssert.AreEqual(new string[] { "Alpha/Ax T1/0001", "Alpha/Ax T1/0002", null, "Alpha/Ax T1/0004-B" },
				new string[] { this.Cell(0), this.Cell(1), this.Cell(2), this.Cell(3) });
			// Regions holds each slice's letter after the dash as a character code, 0 where there
			// is none: 0004-B gives 'B'.
			Assert.AreEqual(new int[] { 0, 0, 0, 'B' }, this.Shown(0).Regions);
			Assert.AreEqual("slice note", this.NoteText(this.Form.ToolTipAll[0]));
			// Slice 0002 has no slice note, so the series note from Ax T1.txt shows.
			Assert.AreEqual("series note", this.NoteText(this.Form.ToolTipAll[1]));
			Assert.IsFalse(this.Form.ToolTipAll[2].Visible);

			this.RightClick(this.Pics(0));
			this.SeriesItem("Sag T2").PerformClick();
			Assert.AreEqual("Alpha/Sag T2/0001", this.Cell(0));
			// Sag T2 has neither slice nor series note, so the case note shows.
			Assert.AreEqual("case note", this.NoteText(this.Form.ToolTipAll[0]));
			this.SeriesItem("Cor T2").PerformClick();
			Assert.IsNull(this.Cell(0), "a series folder without slices shows nothing");
		}

		[Test]
		public void SeriesMenuEnablesTheCellCaseSeriesInSeriesOrder()
		{
			this.MakeCases();
			this.Start("DisplayMode=2x1", "StartSeries=Ax T1", "SeriesOrder=Sag T2");

			// Enabled items follow the series of the clicked cell's case: cell 1 is Alpha, cell 0
			// Delta.
			this.RightClick(this.Pics(1));
			Menu.MenuItemCollection Items = ((ContextMenu)this.Get("SeriesMenu")).MenuItems;
			Assert.AreEqual("Sag T2|Ax T1|Cor T2", Items[0].Text + "|" + Items[1].Text + "|" + Items[2].Text);
			Assert.IsTrue(Items[0].Enabled && Items[1].Enabled);
			Assert.IsFalse(Items[2].Enabled, "Alpha has no Cor T2");

			this.RightClick(this.Pics(0));
			Assert.IsFalse(Items[0].Enabled, "Delta has no Sag T2");
		}

		[Test]
		public void CompareCaseAndSheetModesFillTheCells()
		{
			this.MakeCases();
			this.Start("DisplayMode=3x1", "StartSeries=Ax T1");
			// Compare mode puts one case per cell in list order.
			Assert.AreEqual("Delta/Ax T1/0001 Alpha/Ax T1/0001 Gamma/Ax T1/0001", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));

			this.Item("SinglePatient").PerformClick();
			Assert.AreEqual("Case Mode", this.Item("DisplayMode").Text);
			this.List.Items[1].Selected = true;
			Application.DoEvents();
			Assert.AreEqual("Alpha/Ax T1/0001", this.Cell(0));
			// Case mode fills cell 0 with the selected case and leaves the other cells empty until
			// a series is chosen for them.
			Assert.IsNull(this.Cell(1));
			this.RightClick(this.Pics(1));
			this.SeriesItem("Sag T2").PerformClick();
			Assert.AreEqual("Alpha/Ax T1/0001 Alpha/Sag T2/0001", this.Cell(0) + " " + this.Cell(1));

			this.Item("SingleSet").PerformClick();
			Assert.AreEqual("Sheet Mode", this.Item("DisplayMode").Text);
			// Sheet mode spreads consecutive slices of one series over the cells.
			Assert.AreEqual("Alpha/Ax T1/0001 Alpha/Ax T1/0002 Alpha/Ax T1/0003-A", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));
		}

		[Test]
		public void DragAndWheelScrollLinkedAndSingleCells()
		{
			this.MakeCases();
			this.Start("DisplayMode=3x1", "StartSeries=Ax T1", "LinkSets=1");

			// A rightward drag of 20 pixels with linked sets steps every cell forward one slice.
			this.Call("Pics_MouseDown", this.Pics(1), this.Mouse(MouseButtons.Left, 10, 0));
			this.Call("Pics_MouseMove", this.Pics(1), this.Mouse(MouseButtons.Left, 30, 0));
			Assert.AreEqual("Delta/Ax T1/0002 Alpha/Ax T1/0002 Gamma/Ax T1/0002-A", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));

			// A wheel delta of -120 steps forward: Alpha and Gamma advance while Delta stays at
			// 0002.
			this.Call("Pics_MouseWheel", this.Pics(0), this.Mouse(MouseButtons.None, 0, -120));
			Assert.AreEqual("Delta/Ax T1/0002 Alpha/Ax T1/0003-A Gamma/Ax T1/0003", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));

			this.Item("LinkSetsSel").PerformClick();
			// With linking off, only cell 1, where the earlier press was, steps back; cells 0 and
			// 2 keep their slices.
			this.Call("Pics_MouseWheel", this.Pics(0), this.Mouse(MouseButtons.None, 0, 120));
			Assert.AreEqual("Delta/Ax T1/0002 Alpha/Ax T1/0002 Gamma/Ax T1/0003", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));
		}

		[Test]
		public void PresetLevelsStepFromLetterToLetter()
		{
			this.MakeCases();
			this.Slices("!5d_Delta", "Ax T1", "0003-A");
			this.Start("DisplayMode=3x1", "StartSeries=Ax T1");

			// Preset levels move each cell to its first lettered slice: 0003-A, 0003-A and 0002-A.
			this.Item("MajorRegionsSel").PerformClick();
			Assert.AreEqual("Delta/Ax T1/0003-A Alpha/Ax T1/0003-A Gamma/Ax T1/0002-A", this.Cell(0) + " " + this.Cell(1) + " " + this.Cell(2));
			this.Call("Pics_MouseDown", this.Pics(0), this.Mouse(MouseButtons.Left, 10, 0));
			this.Call("Pics_MouseMove", this.Pics(0), this.Mouse(MouseButtons.Left, 30, 0));
			// Dragging forward looks for the next letter, B, and Delta lacks it, so its cell
			// empties.
			Assert.IsNull(this.Cell(0), "Delta has no level B");
			this.Call("Pics_MouseDown", this.Pics(1), this.Mouse(MouseButtons.Left, 10, 0));
			this.Call("Pics_MouseMove", this.Pics(1), this.Mouse(MouseButtons.Left, 30, 0));
			// Alpha and Gamma both reach their B slices, though numbered differently.
			Assert.AreEqual("Alpha/Ax T1/0005-B Gamma/Ax T1/0004-B", this.Cell(1) + " " + this.Cell(2));
		}

		[Test]
		public void WindowPickerSetsTheGrid()
		{
			this.MakeCases();
			this.Start("StartSeries=Ax T1");

			// A picker away from the pointer, which would close it on leaving, draws its grid once shown.
			using (WndPicker Shown = new WndPicker(this.Form))
			{
				// Placed at 40,40 and pumped for half a second, the picker paints before one pixel
				// 10 pixels inside its corner is read from the screen.
				Shown.StartPosition = FormStartPosition.Manual;
				Shown.Location = new Point(40, 40);
				Shown.Show();
				this.Pump(500);
				using (Bitmap Shot = new Bitmap(1, 1))
				{
					using (Graphics g = Graphics.FromImage(Shot))
						g.CopyFromScreen(Shown.Left + 10, Shown.Top + 10, 0, 0, new Size(1, 1));
					Assert.AreEqual(Color.LightBlue.ToArgb(), Shot.GetPixel(0, 0).ToArgb());
				}
			}

			this.Item("WindowMode").PerformClick();
			WndPicker Picker = (WndPicker)this.Get("PickWnd");
			// The private handlers are called by reflection: a move to 45,5 then a left button
			// release there picks the 3x1 grid.
			MethodInfo Move = typeof(WndPicker).GetMethod("WndPicker_MouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
			MethodInfo Up = typeof(WndPicker).GetMethod("WndPicker_MouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
			Move.Invoke(Picker, new object[] { Picker, new MouseEventArgs(MouseButtons.None, 0, 45, 5, 0) });
			Up.Invoke(Picker, new object[] { Picker, new MouseEventArgs(MouseButtons.Left, 1, 45, 5, 0) });

			Assert.AreEqual("&Window: 3x1", this.Item("WindowMode").Text);
			// A 3x1 grid shows Pics(2), hides Pics(3) and fills the new third cell with Gamma.
			Assert.IsTrue(this.Pics(2).Visible);
			Assert.IsFalse(this.Pics(3).Visible);
			Assert.AreEqual("Gamma/Ax T1/0001", this.Cell(2));
		}
	}
}
