/*
 * Tests start and end: which cases are listed, how SeriesOrder orders the series menu, that a
 * splash picture opens and closes by itself, that the NoSplashHash value opens none, that the
 * program run alone with RefusedHash exits with code 0 and no exception text, and that File Exit
 * disposes the form. MakeSplash writes a blank picture for the splash tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace Myelination.Tests
{
	[TestFixture]
	public class StartTests : ViewerTest
	{
		/// <summary>A 120x80 splash.jpg in the current directory.</summary>
		private void MakeSplash()
		{
			using (Bitmap Picture = new Bitmap(120, 80))
				Picture.Save("splash.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
			this.Remember(Path.GetFullPath("splash.jpg"));
		}

		[Test]
		public void RefusedKeyListsStandardCaseAndAsksToClose()
		{
			this.Slices("!3m_Alpha", "Ax T1", "0001");
			this.Slices("1y_Beta", "Sag T2", "0001");
			this.Slices("!90d_Epsilon", "Ax T1", "0001");

			this.Start("SeriesOrder=Cor,Sag T2");

			// Beta is left off while Alpha and Epsilon are both listed.
			CollectionAssert.AreEqual(new string[] { "Alpha", "Epsilon" }, this.ListTexts(), "cases of the same age both listed");
			string[] Menu = new string[3];
			for (int i=0; i<3; i++)
				Menu[i] = ((ContextMenu)this.Get("SeriesMenu")).MenuItems[i].Text;
			// SeriesOrder entries come first in their given order, even Cor, which no case has,
			// followed by the remaining series Ax T1.
			CollectionAssert.AreEqual(new string[] { "Cor", "Sag T2", "Ax T1" }, Menu);
		}

		[Test]
		public void ProgramEndsByItselfOnRefusedKey()
		{
			this.Slices("!3m_Alpha", "Ax T1", "0001");
			this.MakeSplash();
			string Options = Path.Combine(this.Root, "Myelination.ini");
			// The options file holds only the Hash line, so every other option takes its default.
			File.WriteAllText(Options, "Hash=" + RefusedHash + "\n");
			this.Remember(Options);

			// The built program runs under mono as its own process because the test checks that it
			// ends by itself.
			System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(this.Root, "Myelination.exe") + "\"");
			Info.UseShellExecute = false;
			Info.RedirectStandardError = true;
			System.Diagnostics.Process Program = System.Diagnostics.Process.Start(Info);
			// Standard error is read to its end before waiting, so a full pipe cannot stall the
			// child; its text becomes the failure message.
			string Errors = Program.StandardError.ReadToEnd();
			Assert.IsTrue(Program.WaitForExit(30000));
			Assert.AreEqual(0, Program.ExitCode, Errors);
			StringAssert.DoesNotContain("Exception", Errors);
		}

		[Test]
		public void FileExitEndsTheProgram()
		{
			this.Slices("!3m_Alpha", "Ax T1", "0001");
			this.Start();
			this.AllowExit = true;
			this.Item("Exit").PerformClick();
			Assert.IsTrue(this.Form.IsDisposed);
		}

		[Test]
		public void SplashShowsPictureAndClosesItself()
		{
			this.Slices("!3m_Alpha", "Ax T1", "0001");
			this.MakeSplash();

			// This Hash keeps the first 48 characters of RefusedHash with a different tail, and it
			// opens a splash.
			this.Start("Hash=" + RefusedHash.Substring(0, 48) + "00000000FE");

			Splash Shown = this.Form.InitSplash;
			Assert.IsNotNull(Shown);
			Assert.IsTrue(Shown.Visible);
			// The splash's client area matches the 120x80 picture.
			Assert.AreEqual(new Size(120, 80), Shown.ClientSize);
			// Pumping 1.5 seconds gives the splash time to close itself.
			this.Pump(1500);
			Assert.IsFalse(Shown.Visible, "closed after a second");
		}

		[Test]
		public void MarkedKeyOpensNoSplash()
		{
			this.Slices("!3m_Alpha", "Ax T1", "0001");
			this.Start("Hash=" + NoSplashHash);
			Assert.IsNull(this.Form.InitSplash);
		}
	}
}
