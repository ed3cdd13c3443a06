/*
 * Tests that option lines given at start set the window title, grid, list, display and comment
 * modes, alternate names, linking and the series menu order. It also tests that RevertForm resets
 * options changed through the menus and applies the start options again, keeping the case that was
 * selected.
 */
using System;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	[TestFixture]
	public class OptionsTests : ViewerTest
	{
		[Test]
		public void OptionsFileIsAppliedAtStart()
		{
			this.MakeCases();
			this.Start("Title=Teaching set", "DisplayMode=2x2", "ListMode=Expanded", "SeriesMode=CaseMode",
				"StartSeries=Ax T1,Sag T2", "CommentMode=Whole", "AltList=1", "LinkSets=0", "SeriesOrder=Cor T2");

			// The ampersand in menu texts marks the access key.
			Assert.AreEqual("Teaching set", this.Form.Text);
			Assert.AreEqual("&Window: 2x2", this.Item("WindowMode").Text);
			Assert.IsTrue(this.Pics(3).Visible);
			Assert.AreEqual("Expanded List", this.Item("PatientListSel").Text);
			CollectionAssert.AreEqual(new string[] { "Delta", "Alfa", "Bravo", "Gamma" }, this.ListTexts());
			Assert.AreEqual("Case Mode", this.Item("DisplayMode").Text);
			Assert.AreEqual("Delta/Ax T1/0001", this.Cell(0));
			// CurSeries holds one series per cell, so the second StartSeries entry lands in cell
			// 1.
			Assert.AreEqual("Sag T2", this.Form.CurSeries[1]);
			Assert.AreEqual("Whole Comments", this.Item("CommentModeItem").Text);
			Assert.IsFalse(this.Item("LinkSetsSel").Checked);
			Assert.IsFalse(this.Form.LinkSets);
			// SeriesOrder puts Cor T2 first in the series menu.
			Assert.AreEqual("Cor T2", ((ContextMenu)this.Get("SeriesMenu")).MenuItems[0].Text);
		}

		[Test]
		public void OptionsFileRewrittenOnACheckAppliesAgain()
		{
			this.MakeCases();
			this.Start("ListMode=Checked", "StartSeries=Ax T1", "LinkSets=0");
			// Checking Alpha rewrites the options file, which the revert then reads again.
			this.List.Items[1].Checked = true;

			this.Item("RevertForm").PerformClick();
			// With no DisplayMode line, the revert gives a 3x2 grid, while LinkSets=0 is applied
			// again.
			Assert.AreEqual("&Window: 3x2", this.Item("WindowMode").Text);
			Assert.IsFalse(this.Form.LinkSets);
			Assert.AreEqual("Alpha/Ax T1/0001", this.Cell(0));
		}

		[Test]
		public void RevertResetsTheOptionsAndAppliesTheFileAgain()
		{
			this.MakeCases();
			this.Start("DisplayMode=2x1", "StartSeries=Ax T1", "ListMode=Standard", "LinkSets=1");
			// Each click changes a setting the start options fix or leave alone, so the revert has
			// something to undo.
			this.Item("MajorRegionsSel").PerformClick();
			this.Item("LinkSetsSel").PerformClick();
			this.Item("FullList").PerformClick();
			this.List.Items[1].Selected = true;
			Application.DoEvents();

			this.Item("RevertForm").PerformClick();
			Assert.IsFalse(this.Item("MajorRegionsSel").Checked);
			Assert.IsFalse(this.Form.MajorRegions);
			Assert.IsTrue(this.Item("LinkSetsSel").Checked);
			Assert.AreEqual("Standard List", this.Item("PatientListSel").Text);
			// Only the case is checked, since the revert may change which slice or series shows.
			StringAssert.StartsWith("Alpha/", this.Cell(0), "the same case stays selected");
		}
	}
}
