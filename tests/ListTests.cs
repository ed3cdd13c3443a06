/*
 * Tests the case list: which cases the Standard, Expanded and Checked lists hold, how checking a
 * case fills the grid and is written to the options file with every other option kept, how
 * selecting a case and the arrow buttons page through the cases, and the alternate names. Each
 * test builds cases with MakeCases, starts the viewer with option lines and checks list texts,
 * cell contents or the saved file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	[TestFixture]
	public class ListTests : ViewerTest
	{
		[Test]
		public void StandardExpandedAndCheckedLists()
		{
			this.MakeCases();
			this.Start("Title=Set", "DisplayMode=2x1", "StartSeries=Ax T1", "SeriesOrder=Cor T2", "Exception1=x");
			Assert.AreEqual("Standard List", this.Item("PatientListSel").Text);
			CollectionAssert.AreEqual(new string[] { "Delta", "Alpha", "Gamma" }, this.ListTexts());
			// Alpha is marked light blue as a case on screen; Gamma, not shown in the grid, stays
			// white.
			Assert.AreEqual(Color.LightBlue, this.List.Items[1].BackColor, "on screen");
			Assert.AreEqual(Color.White, this.List.Items[2].BackColor);

			this.Item("FullList").PerformClick();
			Assert.AreEqual("Expanded List", this.Item("PatientListSel").Text);
			CollectionAssert.AreEqual(new string[] { "Delta", "Alpha", "Beta", "Gamma" }, this.ListTexts());

			this.Item("CheckedOnly").PerformClick();
			Assert.IsTrue(this.List.CheckBoxes);
			Assert.IsTrue(this.Item("ClearChecked").Visible);
			CollectionAssert.AreEqual(new string[] { "Delta", "Alpha", "Gamma" }, this.ListTexts());
			// A checked list with nothing checked leaves cell 0 empty.
			Assert.IsNull(this.Cell(0), "nothing checked");

			this.List.Items[2].Checked = true;
			Assert.AreEqual("Gamma/Ax T1/0001", this.Cell(0));
			// Checking Gamma rewrites the options file; carriage returns are dropped so the check
			// holds for either line ending.
			string Saved = File.ReadAllText(this.IniPath);
			StringAssert.Contains("CheckedItems=Gamma|\n", Saved.Replace("\r", ""));
			// Every start option and the Hash line must survive the rewrite.
			foreach (string Kept in new string[] { "Title=Set", "DisplayMode=2x1", "StartSeries=Ax T1", "SeriesOrder=Cor T2", "Exception1=x", "Hash=" + NoSplashHash })
				StringAssert.Contains(Kept, Saved);

			this.Item("ClearChecked").PerformClick();
			Assert.IsFalse(this.List.Items[2].Checked);
			Assert.IsNull(this.Cell(0));
			// Clearing the checks writes an empty CheckedItems line.
			StringAssert.Contains("CheckedItems=\n", File.ReadAllText(this.IniPath).Replace("\r", ""));
		}

		[Test]
		public void Exception2PutsUnmarkedCasesOnTheStandardList()
		{
			this.MakeCases();
			this.Start("Exception2=1");
			CollectionAssert.AreEqual(new string[] { "Beta" }, this.ListTexts());
		}

		[Test]
		public void SelectingACaseAndTheArrowsPageThroughTheCases()
		{
			this.MakeCases();
			this.Start("DisplayMode=2x1", "StartSeries=Ax T1");

			// Selecting Alpha puts it in cell 0 and the next case, Gamma, in cell 1.
			this.List.Items[1].Selected = true;
			Application.DoEvents();
			Assert.AreEqual("Alpha/Ax T1/0001 Gamma/Ax T1/0001", this.Cell(0) + " " + this.Cell(1));

			// At the end of the list a step right does not leave cell 1 empty.
			this.Form.GoRight_Click(null, EventArgs.Empty);
			Assert.AreEqual("Alpha/Ax T1/0001 Gamma/Ax T1/0001", this.Cell(0) + " " + this.Cell(1), "the grid stays full");

			// Two steps left return to Delta, then one step right puts Alpha in cell 0.
			this.Form.GoLeft_Click(null, EventArgs.Empty);
			this.Form.GoLeft_Click(null, EventArgs.Empty);
			Assert.AreEqual("Delta/Ax T1/0001 Alpha/Ax T1/0001", this.Cell(0) + " " + this.Cell(1));
			this.Form.GoRight_Click(null, EventArgs.Empty);
			Assert.AreEqual("Alpha/Ax T1/0001", this.Cell(0));
		}

		[Test]
		public void AlternateListNamesShowTheTitlesAfterTheDollar()
		{
			this.MakeCases();
			this.Start("ListMode=Expanded");
			this.Item("AltNamesSel").PerformClick();
			Assert.IsTrue(this.Item("AltNamesSel").Checked);
			// Alpha and Beta show Alfa and Bravo, while Delta and Gamma keep their names.
			CollectionAssert.AreEqual(new string[] { "Delta", "Alfa", "Bravo", "Gamma" }, this.ListTexts());
		}
	}
}
