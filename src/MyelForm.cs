/*
 * Shows up to 25 image panes in a NumX by NumY grid, each holding one slice of an image series
 * read from folders under the startup directory, with a patient strip at the top (at the bottom in
 * split mode). On load it scans the folder tree into sorted patient lists and a series menu and
 * checks a digest of the tree against the ini settings. Selecting a patient, series or mode fills
 * NewPatient and NewSeries in SetNewSets, and ReloadImages brings CurPatient and CurSeries up to
 * those targets, reusing or loading image sets. Mouse drag and wheel pass one-step moves to
 * ScrollSet, and two linked forms mirror navigation through SplitForm and OrigForm.
 */
namespace Myelination
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.IO;
	using System.Security.Cryptography;

	public partial class MyelForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// One case folder: Dir is the folder name as found, Age the age in days, and Title the
		/// text after the first underscore.
		/// </summary>
		public class stPatient
		{
			public string Dir;
			public int Age;
			public string Title;

			/// <summary>
			/// Compares all three fields by value; a null argument throws NullReferenceException.
			/// </summary>
			public bool Eq(stPatient a)
			{
				if (a.Dir != this.Dir) return false;
				if (a.Age != this.Age) return false;
				if (a.Title != this.Title) return false;
				return true;
			}
		};

		/// <summary>
		/// FullList lists every folder; LimitedList lists only folders in Patients; CheckedOnly
		/// lists Patients with checkboxes, and navigation steps through the checked rows only, by
		/// way of TpPatList.
		/// </summary>
		public enum ListModeEnum { FullList, LimitedList, CheckedOnly };
		/// <summary>
		/// Read by SetNewSets: SinglePatient gives every pane the same patient with its own series;
		/// SingleSeries gives pane i patient BasePatient+i with pane 0's series; SingleSet gives
		/// every pane the same patient and series, sharing one loaded image array.
		/// </summary>
		public enum PatModeEnum { SinglePatient, SingleSeries, SingleSet };
		public enum CommentModeEnum { NoComments, OneComment, AllComments };
		/// <summary>
		/// Plane of a series, taken from its name in ReloadImages; panes whose DispOffset is -1
		/// borrow the slice position of another pane with the same plane.
		/// </summary>
		enum SerTypeEn { None = 0, Ax = 1, Sag = 2, Cor = 3 };

		/// <summary>
		/// Position of pane 0's patient in the list for the current ListMode; in CheckedOnly it
		/// counts checked rows, not list rows.
		/// </summary>
		int BasePatient = 0;

		/// <summary>
		/// Grid size; the 25-element arrays bound NumX*NumY to at most 25, and ResizeBox divides by
		/// both, so neither may be 0 when a layout runs.
		/// </summary>
		public int NumX = 0;
		public int NumY = 0;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		/// <summary>
		/// Set when a pane gets focus or Reactivated runs, cleared by Deactivated; the single
		/// tooltip is shown only while it is set.
		/// </summary>
		bool Active = false;
		/// <summary>
		/// True while this code itself changes checkboxes, so PatientList_ItemCheck ignores those
		/// events.
		/// </summary>
		bool CheckHack = false;

		/// <summary>
		/// Pics show the image, fitted to its aspect ratio; PicsFake is the sunken frame filling
		/// the whole grid cell behind it.
		/// </summary>
		System.Windows.Forms.PictureBox[] Pics;
		System.Windows.Forms.PictureBox[] PicsFake;
		private System.Windows.Forms.PictureBox GoLeft;
		private System.Windows.Forms.PictureBox GoRight;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.ListView PatientList;
		/// <summary>
		/// Patients and PatientsFull map a key of zero-padded age plus folder name to stPatient;
		/// Series holds each distinct series folder name once; TpPatList maps the ordinal of a
		/// checked row to its row index.
		/// </summary>
		private SortedList Patients, PatientsFull, Series, TpPatList;
		/// <summary>
		/// Patient title to checked flag; persisted as CheckedItems in the ini, and shared by all
		/// folders with the same title.
		/// </summary>
		private System.Collections.Hashtable CheckLookup;
		private System.Windows.Forms.ContextMenu SeriesMenu;
		Brush TextBrush;
		/// <summary>
		/// Per pane and per slice: the image, its region code (0 for none, otherwise the letter's
		/// char code such as 67 for 'C') and its tooltip text.
		/// </summary>
		Image[][] PicList;
		int[][] PicRegions;
		string[][] PicTips;
		/// <summary>
		/// CurSeries and CurPatient hold what each pane has loaded; NewSeries and NewPatient hold
		/// what it should show, and ReloadImages makes them equal.
		/// </summary>
		public string[]
			CurSeries, NewSeries;
		stPatient[]
			CurPatient, NewPatient;
		/// <summary>
		/// Slice index shown by each pane; -1 means take the offset of another pane of the same
		/// plane.
		/// </summary>
		int[] DispOffset;
		SerTypeEn[] SerType;
		/// <summary>
		/// Mouse Y at the last press or drag step, used to find the drag direction.
		/// </summary>
		int LastY;
		/// <summary>
		/// When set, SetNewSets tries to keep each pane on the same region letter after the patient
		/// changes.
		/// </summary>
		public bool MajorRegions = false;
		/// <summary>
		/// Region code each pane looks for under MajorRegions; SetMajorRegions sets them all to
		/// 'A'.
		/// </summary>
		int[] LastRegion;
		/// <summary>
		/// ToolTip is the one floating comment used in OneComment mode; ToolTipAll holds one
		/// comment per pane for AllComments mode.
		/// </summary>
		public ToolTipForm ToolTip;
		public ToolTipForm[] ToolTipAll;
		/// <summary>
		/// True for the secondary form made by EnableSplitPane, whose patient list is docked at the
		/// bottom.
		/// </summary>
		bool IsSplitPane = false;
		// For display configuration
		private string[] Exception1List = new string[0];
		/// <summary>
		/// The ini fields: Exception1List names series that are blanked when a pane's patient
		/// changes, Exception2 "1" inverts which folders count as listed, and AllowedHash is sliced
		/// at fixed offsets in MyelForm_Load.
		/// </summary>
		private string Exception2;
		private string AllowedHash;
		/// <summary>
		/// Comma list of series names shown first, in this order, in the series menu.
		/// </summary>
		private string SeriesOrder = "";
		/// <summary>
		/// Set by the startup checks in MyelForm_Load, which then calls Application.Exit.
		/// </summary>
		public bool QuitNow = false;
		public bool LinkSets = true;
		/// <summary>
		/// SplitForm is the secondary form linked to this one, OrigForm the primary form of a
		/// secondary one; selection and arrow clicks are forwarded through them.
		/// </summary>
		public MyelForm SplitForm = null;
		public MyelForm OrigForm = null;
		public ListModeEnum ListMode;
		public PatModeEnum PatMode;
		/// <summary>
		/// Pane last pressed or released; the wheel and the series menu act on it rather than on
		/// the event sender.
		/// </summary>
		object LastPicBox;
		public CommentModeEnum CommentMode;

		/// <summary>
		/// TopLevel is false so the form can sit inside a host form; all 25 panes and their
		/// tooltips are built here, hidden until ResizeBox shows the ones the grid uses.
		/// </summary>
		public MyelForm()
		{
			this.TopLevel=false;
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			ToolTipAll=new ToolTipForm[25];
			ToolTip=new ToolTipForm(this);
			LastPicBox = null;
			Patients = new SortedList();
			CheckLookup = new System.Collections.Hashtable();
			PatientsFull = new SortedList();
			Series = new SortedList();
			TpPatList = new SortedList();
			Pics = new PictureBox[25];
			PicsFake = new PictureBox[25];
			LastRegion=new int[25];
			PicList=new Image[25][];
			PicRegions=new int[25][];
			PicTips=new string[25][];
			CurSeries=new string[25];
			CurPatient=new stPatient[25];
			NewSeries=new string[25];
			NewPatient=new stPatient[25];
			DispOffset=new int[25];
			SerType=new SerTypeEn[25];
			this.GotFocus += new EventHandler(Form_GotFocus);
			// Pics get every mouse and paint handler; PicsFake get only enter, leave, focus and
			// mouse-up, so the frame border still opens the series menu but does not scroll. Each
			// Pics is added before its frame, which puts it in front in z-order.
			for(int i=0;i<25;i++)
			{
				SerType[i] = SerTypeEn.None;
				Pics[i]=new PictureBox();
				Pics[i].SizeMode = PictureBoxSizeMode.StretchImage;
				Pics[i].BorderStyle = BorderStyle.None;
				Pics[i].BackColor = Color.Black;
				Pics[i].MouseDown+=new MouseEventHandler(Pics_MouseDown);
				Pics[i].MouseMove+=new MouseEventHandler(Pics_MouseMove);
				Pics[i].MouseWheel+=new MouseEventHandler(Pics_MouseWheel);
				Pics[i].MouseUp+=new MouseEventHandler(Pics_MouseUp);
				Pics[i].MouseEnter+=new EventHandler(Pics_MouseEnter);
				Pics[i].MouseLeave+=new EventHandler(Pics_MouseLeave);
				Pics[i].LostFocus+=new EventHandler(Pics_LostFocus);
				Pics[i].GotFocus+=new EventHandler(Pics_GotFocus);
				Pics[i].Paint+=new PaintEventHandler(Pics_Paint);
				this.Controls.Add(Pics[i]);
				PicsFake[i]=new PictureBox();
				PicsFake[i].BorderStyle = BorderStyle.Fixed3D;
				PicsFake[i].BackColor = Color.Black;
				PicsFake[i].MouseEnter+=new EventHandler(Pics_MouseEnter);
				PicsFake[i].MouseLeave+=new EventHandler(Pics_MouseLeave);
				PicsFake[i].GotFocus+=new EventHandler(Pics_GotFocus);
				PicsFake[i].LostFocus+=new EventHandler(Pics_LostFocus);
				PicsFake[i].MouseUp+=new MouseEventHandler(Pics_MouseUp);
				this.Controls.Add(PicsFake[i]);
				ToolTipAll[i]=new ToolTipForm(this);
				CurSeries[i] = "";
				NewSeries[i] = "";
				NewPatient[i] = null;
				DispOffset[i] = 0;
				LastRegion[i] = 0;
			}
			TextBrush = new SolidBrush(Color.White);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MyelForm));
			this.PatientList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SeriesMenu = new System.Windows.Forms.ContextMenu();
			this.GoLeft = new System.Windows.Forms.PictureBox();
			this.GoRight = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// PatientList
			// 
			this.PatientList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.PatientList.BackColor = System.Drawing.SystemColors.Window;
			this.PatientList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader1});
			this.PatientList.Cursor = System.Windows.Forms.Cursors.Hand;
			this.PatientList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.PatientList.ForeColor = System.Drawing.SystemColors.ControlText;
			this.PatientList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.PatientList.LabelWrap = false;
			this.PatientList.Location = new System.Drawing.Point(0, 0);
			this.PatientList.MultiSelect = false;
			this.PatientList.Name = "PatientList";
			this.PatientList.Size = new System.Drawing.Size(752, 60);
			this.PatientList.TabIndex = 6;
			this.PatientList.View = System.Windows.Forms.View.SmallIcon;
			this.PatientList.SelectedIndexChanged += new System.EventHandler(this.PatientList_SelectedIndexChanged);
			this.PatientList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.PatientList_ItemCheck);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Width = 90;
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
			this.progressBar1.Location = new System.Drawing.Point(0, 508);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(752, 16);
			this.progressBar1.TabIndex = 8;
			this.progressBar1.Visible = false;
			// 
			// GoLeft
			// 
			this.GoLeft.BackColor = System.Drawing.Color.White;
			this.GoLeft.Image = ((System.Drawing.Image)(resources.GetObject("GoLeft.Image")));
			this.GoLeft.Location = new System.Drawing.Point(144, 168);
			this.GoLeft.Name = "GoLeft";
			this.GoLeft.Size = new System.Drawing.Size(48, 40);
			this.GoLeft.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.GoLeft.TabIndex = 24;
			this.GoLeft.TabStop = false;
			this.GoLeft.Visible = false;
			this.GoLeft.Click += new System.EventHandler(this.GoLeft_Click);
			// 
			// GoRight
			// 
			this.GoRight.BackColor = System.Drawing.Color.White;
			this.GoRight.Image = ((System.Drawing.Image)(resources.GetObject("GoRight.Image")));
			this.GoRight.Location = new System.Drawing.Point(112, 104);
			this.GoRight.Name = "GoRight";
			this.GoRight.Size = new System.Drawing.Size(40, 32);
			this.GoRight.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.GoRight.TabIndex = 25;
			this.GoRight.TabStop = false;
			this.GoRight.Visible = false;
			this.GoRight.Click += new System.EventHandler(this.GoRight_Click);
			// 
			// MyelForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(751, 522);
			this.Controls.Add(this.GoRight);
			this.Controls.Add(this.GoLeft);
			this.Controls.Add(this.PatientList);
			this.Controls.Add(this.progressBar1);
			this.ForeColor = System.Drawing.Color.Transparent;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimumSize = new System.Drawing.Size(504, 368);
			this.Name = "MyelForm";
			this.ShowInTaskbar = false;
			this.Text = "Normal Myelination";
			this.Resize += new System.EventHandler(this.MyelForm_Resize);
			this.Load += new System.EventHandler(this.MyelForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// LoadOptions must run first, since CheckLookup, SeriesOrder, Exception2 and AllowedHash
		/// come from the ini and are used below.
		/// </summary>
		private void MyelForm_Load(object sender, System.EventArgs e)
		{
			// Always true, so the XOR below flips the listed flag of every folder when Exception2
			// is "1".
			bool HashON=true;
			LoadOptions();

			string separators="_";
			char[] temp=separators.ToCharArray();

			// Folder names, file names and three length bytes per file are packed into this 512
			// KiB buffer with no bound check; a tree needing more throws IndexOutOfRangeException.
			const int BUFSIZE=1024*512;
			byte[] HashData = new byte[BUFSIZE];
			int HashPos = 0;

			DirectoryInfo RootDir = new DirectoryInfo(Application.StartupPath);
			// Every subfolder of the startup directory is a patient named
			// "[!]<number><d|w|m|y>_<title>"; for example "!3m_Case" is listed, aged 90 days,
			// titled "Case".
			DirectoryInfo[] PatDirs = RootDir.GetDirectories("*");
			foreach(DirectoryInfo di in PatDirs)
			{
				// Each character is cut to its low byte before hashing.
				for (int p=0;p<di.Name.Length;p++)
					HashData[HashPos+p]=(byte)di.Name[p];
				HashPos += di.Name.Length;
				bool InList=false;
				string[] decode;
				if(di.Name.Substring(0,1)=="!")
				{
					InList=true;
					decode=di.Name.TrimStart(new char[]{'!'}).Split(temp);
				}
				else
				{
					decode=di.Name.Split(temp);
				}
				if(Exception2=="1")
					InList^=HashON;
				// The last character picks the unit: "12w" becomes 12*7 = 84 days, while a bare
				// "5" parses but has no unit, so AgeMult stays 0 and the age is 0.
				string Age=decode[0];
				Age=Age.TrimEnd(new char[]{'d','w','m','y'});
				// Throws FormatException if anything other than digits is left before the
				// underscore after trimming d, w, m and y.
				int AgeVal=int.Parse(Age);
				int AgeMult=0;
				decode[0]=decode[0].Substring(decode[0].Length-1,1);
				if (decode[0]=="d") AgeMult=1;
				if (decode[0]=="w") AgeMult=7;
				if (decode[0]=="m") AgeMult=30;
				if (decode[0]=="y") AgeMult=365;
				stPatient pat=new stPatient();
				pat.Age=AgeVal*AgeMult;
				pat.Dir=di.Name;
				// A name without an underscore throws IndexOutOfRangeException here; text after a
				// second underscore is dropped.
				pat.Title=decode[1];
				// Keyed by age, then folder name, so cases of equal age are both listed.
				if (InList)
					Patients.Add(pat.Age.ToString("D10")+pat.Dir,pat);
				PatientsFull.Add(pat.Age.ToString("D10")+pat.Dir,pat);
				// Titles not set true by the ini start unchecked.
				if(CheckLookup.ContainsKey(pat.Title)==false)
					CheckLookup[pat.Title]=false;
				// Each subfolder of a patient is a series; Series gathers distinct names across
				// all patients for the menu.
				DirectoryInfo[] SerDirs=new DirectoryInfo(di.FullName).GetDirectories("*");
				foreach(DirectoryInfo sdi in SerDirs)
				{
					if(Series.ContainsKey(sdi.Name)==false)
						Series.Add(sdi.Name,sdi.Name);
					for (int p=0;p<sdi.Name.Length;p++)
						HashData[HashPos+p]=(byte)sdi.Name[p];
					HashPos += sdi.Name.Length;
					DirectoryInfo sdidi=new DirectoryInfo(sdi.FullName);
					FileInfo[] Files=sdidi.GetFiles();
					foreach(FileInfo pic in Files)
					{
						for (int p=0;p<pic.Name.Length;p++)
							HashData[HashPos+p]=(byte)pic.Name[p];
						HashPos += pic.Name.Length;
						// Only the low 24 bits of the file length are hashed, least significant
						// byte first.
						HashData[HashPos]=(byte)(pic.Length&255);
						HashData[HashPos+1]=(byte)((pic.Length&65280)>>8);
						HashData[HashPos+2]=(byte)((pic.Length&16711680)>>16);
						HashPos+=3;
					}
				}
			}
			// Patient note files in the root folder are hashed too, so adding or editing one
			// changes the digest.
			FileInfo[] Pictures=RootDir.GetFiles("*.txt");
			foreach(FileInfo pic in Pictures)
			{
				for (int p=0;p<pic.Name.Length;p++)
					HashData[HashPos+p] = (byte)pic.Name[p];
				HashPos += pic.Name.Length;
				HashData[HashPos]=(byte)(pic.Length&255);
				HashData[HashPos+1]=(byte)((pic.Length&65280)>>8);
				HashData[HashPos+2]=(byte)((pic.Length&16711680)>>16);
				HashPos+=3;
			}
			MD5CryptoServiceProvider MD5=new MD5CryptoServiceProvider();
			byte[] data=MD5.ComputeHash(HashData,0,HashPos);
			char[] RawHash=new char[32];
			// Two uppercase hex digits per byte give a 32-character string to compare with the
			// ini.
			for (int i=0;i<16;i++)
			{
				string lol=data[i].ToString("X02");
				RawHash[i*2] = lol[0];
				RawHash[i*2+1] = lol[1];
			}
			string SystemHash = new string(RawHash);
			Hashtable SeriesLookup=new Hashtable();
			// SeriesOrder entries come first, skipping empty ones; the remaining series follow in
			// Series' sorted order.
			string[] SerMenuArray = this.SeriesOrder.Split(new char[]{','}, 100);
			foreach(string si in SerMenuArray)
				if(si != "")
				{
				this.SeriesMenu.MenuItems.Add(new MenuItem(si, new System.EventHandler(this.SerMenuClick)));
				SeriesLookup[si] = 1;
				}
			foreach(string si in Series.Values)
				if(SeriesLookup.ContainsKey(si) == false)
				this.SeriesMenu.MenuItems.Add(new MenuItem(si, new System.EventHandler(this.SerMenuClick)));
			// The ini Hash value must be at least 56 characters: 0-31 the digest, 32-39 and 40-47
			// two hex bounds, 48-55 a splash code; a shorter value throws and a missing one leaves
			// AllowedHash null.
			string TempHash=AllowedHash.Substring(0,32);
			string TimeBegin=AllowedHash.Substring(32,8);
			string TimeEnd=AllowedHash.Substring(40,8);

			string UHOH=AllowedHash.Substring(48,8);
			// Each bound is its 8-hex-digit field XORed with all ones and cast to int; the current
			// tick count divided by 10^9 must lie between the two, or QuitNow is set.
			if(DateTime.Now.Ticks / 1000000000  < (int)(Convert.ToInt32(TimeBegin, 16) ^ 0xffffffff))
				QuitNow = true;
			if(DateTime.Now.Ticks / 1000000000  > (int)(Convert.ToInt32(TimeEnd, 16) ^ 0xffffffff))
				QuitNow = true;
			// A second accepted digest, computed from a fixed five-byte array, is compared
			// alongside the tree digest.
			data=MD5.ComputeHash(new byte[]{1,2,3,4,5});
			RawHash=new char[32];
			for (int i=0;i<16;i++)
			{
				string lol=data[i].ToString("X02");
				RawHash[i*2]=lol[0];
				RawHash[i*2+1]=lol[1];
			}
			string HashThing=new string(RawHash);
			if(TempHash!=SystemHash && TempHash!=HashThing)
				QuitNow=true;

			// Unless the splash code equals the fixed value, splash.jpg in the working directory
			// must exist and the first four bytes of its MD5, as 8 hex digits, must equal the
			// code.
			if(UHOH!="AD78BC9A")
			{
				FileInfo UVis=new FileInfo("splash.jpg");
				if(!UVis.Exists)
					QuitNow=true;
				else
				{
				Stream x=UVis.OpenRead();
				byte[] stupid=new byte[UVis.Length];
				// A single Read call is relied on to fill the whole buffer.
				x.Read(stupid,0,(int)UVis.Length);
				x.Close();
				data = MD5.ComputeHash(stupid);
				RawHash=new char[8];
				for (int i=0;i<4;i++)
				{
					string lol=data[i].ToString("X02");
					RawHash[i*2]=lol[0];
					RawHash[i*2+1]=lol[1];
				}
				string NewString=new string(RawHash);
				if(UHOH!=NewString)
					QuitNow=true;
				}
				}
			// Application.Exit returns to this method, so the setup below still runs in this call.
			if (QuitNow) Application.Exit();

			// List first, then modes; both mode setters reach SetNewSets and ReloadImages, and
			// ResizeBoxes lays out whatever grid NumX and NumY hold now.
			UpdatePatientList();
			SetPatMode(PatModeEnum.SingleSeries);
			SetListMode(ListModeEnum.LimitedList);
			Application.DoEvents();
			Pics[0].Focus();
			ResizeBoxes();
		}

		/// <summary>
		/// Panes are numbered row by row, i = y*NumX+x; each pane's current image is passed so its
		/// aspect ratio is kept.
		/// </summary>
		public void ResizeBoxes()
		{
			for(int y = 0; y < NumY; y++)
				for(int x = 0; x < NumX; x++)
					ResizeBox(x, y, Pics[y*NumX+x].Image);
		}

		/// <summary>
		/// Lays out one grid cell and fits pane i inside it, keeping the image aspect ratio. The
		/// patient list height is left at the top, or at the bottom when IsSplitPane is set.
		/// </summary>
		void ResizeBox(int x, int y, Image im)
		{
			int BarStFix, BarEndFix;
			if(IsSplitPane)
			{
				BarStFix = 0;
				BarEndFix = PatientList.Height;
			}
			else
			{
				BarStFix = PatientList.Height;
				BarEndFix = 0;
			}
			// The divisions are integer before the float conversion: width 751 with NumX 2 gives
			// 375, not 375.5.
			float xBase = ClientRectangle.Width / NumX;
			float yBase = (ClientRectangle.Height - BarStFix - BarEndFix) / NumY;
			int i=y*NumX+x;
			PicsFake[i].Visible=true;
			PicsFake[i].Left = (int)(x*xBase);
			PicsFake[i].Top = (int)(BarStFix + (y*yBase));
			PicsFake[i].Width = (int)xBase;
			PicsFake[i].Height = (int)(yBase);

			// Only pane 0 carries the arrows, each 1/25 of its cell, at the bottom right of the
			// cell.
			if(i==0)
			{
				GoLeft.Height=GoRight.Height=(int)(yBase/25);
				GoLeft.Width=GoRight.Width=(int)(xBase/25);
				GoLeft.Top=GoRight.Top=(int)(BarStFix+yBase)-GoLeft.Height - 2;
				GoRight.Left=(int)(xBase)-GoLeft.Width - 2;
				GoLeft.Left=GoRight.Left-GoLeft.Width;
				GoLeft.Visible=GoRight.Visible=true;
			}

			Pics[i].Visible = true;
			if(im == null)
			{
				Pics[i].Left=(int)(x*xBase)+2;
				Pics[i].Top=(int)(BarStFix+(y*yBase))+2;
				Pics[i].Width=(int)xBase-4;
				Pics[i].Height=(int)(yBase)-4;
			}
			else
			{
				// ScaleDiv above 1 means the image is wider than the cell in proportion, so it
				// fills the width and is centred vertically; otherwise it fills the height and is
				// centred horizontally. A 512x512 image in a 375x231 cell gives ScaleDiv 0.62, so
				// the pane is 227x227.
				float ScaleFac = ((float)im.Width)/((float)im.Height);
				float ScaleDiv = ScaleFac/(xBase/yBase);

				if(ScaleDiv>1)
				{
					Pics[i].Left=(int)(x*xBase)+2;
					Pics[i].Width=(int)(xBase)-4;
					Pics[i].Height=(int)(xBase/ScaleFac)-4;
					Pics[i].Top=(int)(BarStFix+(y+0.5)*yBase)-Pics[i].Height/2+2;
				}
				else
				{
					Pics[i].Top=(int)(BarStFix+(y*yBase))+2;
					Pics[i].Height=(int)(yBase)-4;
					Pics[i].Width=(int)(yBase*ScaleFac)-4;
					Pics[i].Left=(int)(((double)x+0.5)*xBase)-Pics[i].Width/2+2;
				}
			}
			// The per-pane comment is a separate window placed in screen coordinates over the
			// bottom third of the cell, 2 pixels inside it.
			Point TempPoint=this.PointToScreen(new Point(PicsFake[i].Left,PicsFake[i].Top));
			ToolTipAll[i].Left=TempPoint.X+2;
			ToolTipAll[i].Top=TempPoint.Y+2*PicsFake[i].Height/3+2;
			ToolTipAll[i].Width=PicsFake[i].Width-4;
			ToolTipAll[i].Height=(int)(PicsFake[i].Height/3)-3;
			// Pane 0's comment is shortened by 1/25 of the row height so it stays clear of the
			// arrows.
			if(i==0) ToolTipAll[i].Height-=((ClientRectangle.Height-(IsSplitPane?0:PatientList.Top+PatientList.Height)-(IsSplitPane?PatientList.Height:0))/NumY)/25;
			ToolTipAll[i].UpdateFont();
		}

		/// <summary>
		/// Rebuilds the strip from Patients (with checkboxes from CheckLookup) or PatientsFull,
		/// resets BasePatient to 0 and calls SetNewSets; row j must match GetValueList()[j], which
		/// GetPatientIndex and the highlighting rely on.
		/// </summary>
		void UpdatePatientList()
		{
			ToolTip.Visible=false;
			PatientList.Items.Clear();
			BasePatient=0;
			if(ListMode!=ListModeEnum.FullList)
			{
				CheckHack = true;
				foreach(stPatient pi in Patients.Values)
				{
					PatientList.Items.Add(pi.Title);
					PatientList.Items[PatientList.Items.Count-1].Checked = (bool)CheckLookup[pi.Title];
				}
				CheckHack = false;
				int Count = 0;
				TpPatList.Clear();
				// Checked rows 0, 2 and 5 give TpPatList {0:0, 1:2, 2:5}.
				for(int i = 0; i < PatientList.Items.Count; i++)
					if(PatientList.Items[i].Checked == true)
				{
					TpPatList.Add(Count, i);
					Count++;
				}
			}
			else
			{
				foreach(stPatient pi in PatientsFull.Values)
				{
					PatientList.Items.Add(pi.Title);
				}
			}
			SetNewSets();
		}

		private void MyelForm_Resize(object sender, System.EventArgs e)
		{
			ResizeBoxes();
		}

		/// <summary>
		/// Works in two passes: the first copies a set already loaded in another pane when patient
		/// and series match, so rearranged panes skip the disk; the second loads whatever is still
		/// out of date. The old arrays are snapshotted first because the first pass overwrites
		/// PicList entries other panes may copy from.
		/// </summary>
		public void ReloadImages()
		{
			Image[][] OldImages=new Image[25][];
			int[][] OldRegions=new int[25][];
			string[][] OldTips=new string[25][];
			string[] OldSeries = new string[25];
			stPatient[] OldPatients = new stPatient[25];
			CurSeries.CopyTo(OldSeries, 0);
			CurPatient.CopyTo(OldPatients, 0);
			int i;
			for(i=0; i<NumY*NumX; i++)
			{
				if(PicList[i]!=null)
				{
					// Array copies share the Image objects; only the arrays are new.
					OldImages[i]=new Image[PicList[i].Length];
					OldRegions[i]=new int[PicList[i].Length];
					OldTips[i]=new string[PicList[i].Length];
					PicList[i].CopyTo(OldImages[i],0);
					PicRegions[i].CopyTo(OldRegions[i],0);
					PicTips[i].CopyTo(OldTips[i],0);
				}
			}
			for(i=0; i<NumY*NumX; i++)
			{
				if(NewSeries[i]!="" && NewPatient[i]!=null)
				{
					if(CurPatient[i]==null || !NewPatient[i].Eq(CurPatient[i]) || NewSeries[i]!=CurSeries[i])
					{
						// A new series: its plane (ax, sag or cor) from its name.
						SerType[i] = SerTypeEn.None;
						if(NewSeries[i].IndexOf("ax")>=0) SerType[i] = SerTypeEn.Ax;
						if(NewSeries[i].IndexOf("sag")>=0) SerType[i] = SerTypeEn.Sag;
						if(NewSeries[i].IndexOf("cor")>=0) SerType[i] = SerTypeEn.Cor;
						if(NewSeries[i].IndexOf("Ax")>=0) SerType[i] = SerTypeEn.Ax;
						if(NewSeries[i].IndexOf("Sag")>=0) SerType[i] = SerTypeEn.Sag;
						if(NewSeries[i].IndexOf("Cor")>=0) SerType[i] = SerTypeEn.Cor;
						int j;
						for(j=0; j<NumY*NumX; j++)
						{
							if(OldImages[j]!=null && OldPatients[j]!=null && NewPatient[i].Eq(OldPatients[j]) && NewSeries[i]==OldSeries[j])
							{
								CurPatient[i] = NewPatient[i];
								CurSeries[i] = NewSeries[i];
								PicList[i]=new Image[OldImages[j].Length];
								OldImages[j].CopyTo(PicList[i],0);
								PicRegions[i]=new int[OldImages[j].Length];
								OldRegions[j].CopyTo(PicRegions[i],0);
								PicTips[i]=new string[OldImages[j].Length];
								OldTips[j].CopyTo(PicTips[i],0);

								// A -1 offset is taken from the last other pane of the same plane
								// here, while the second pass stops at the first.
								DispOffset[i]=DispOffset[j];
								if(DispOffset[i]==-1)
								{
									for(int k=0; k<NumY*NumX; k++)
									{
										if(SerType[i]==SerType[k] && i!=k)
										{
											DispOffset[i]=DispOffset[k];
										}
									}

								}
								ResizeBox(i%NumX, i/NumX, PicList[i][0]);
								ScrollSet(0, i);
								// Stops the search after the first matching source pane.
								j = NumY*NumX;
							}
						}
					}
				}
			}

			// In SingleSet pane 0's set is loaded once and the same array is handed to every pane;
			// if pane 0 is already current, SharedSet stays null and any other pane that still
			// differs is cleared below rather than loaded.
			Image[] SharedSet;
			if(PatMode==PatModeEnum.SingleSet && NewSeries[0]!="" && NewPatient[0]!=null && 
				(NewSeries[0]!=CurSeries[0] || CurPatient[0]==null || !NewPatient[0].Eq(CurPatient[0])))
					SharedSet=LoadImageSet(0);
			else
				SharedSet=null;
			for(i=0; i<NumY*NumX; i++)
			{
				// A pane with no target is emptied and its empty target recorded as current.
				if(NewSeries[i]=="" || NewPatient[i]==null)
				{
					PicList[i]=null;
					Pics[i].Image=null;
					PicTips[i]=null;
					ToolTipAll[i].SetText("");
					CurPatient[i]=NewPatient[i];
					CurSeries[i]=NewSeries[i];
				}
				else if(CurPatient[i]==null || !NewPatient[i].Eq(CurPatient[i]) || NewSeries[i]!=CurSeries[i])
				{
					CurPatient[i]=NewPatient[i];
					CurSeries[i]=NewSeries[i];
					if(PatMode==PatModeEnum.SingleSet)
					{
						PicList[i]=SharedSet;
						if(SharedSet==null)
						{
							PicList[i]=null;
							PicTips[i]=null;
							Pics[i].Image=null;
							ToolTipAll[i].SetText("");
							continue;
						}
						// LoadImageSet(0) filled regions and tips for pane 0 only, so the other
						// panes copy them.
						if(i!=0)
						{
							PicRegions[i]=new int[PicList[0].Length];
							PicRegions[0].CopyTo(PicRegions[i],0);
							PicTips[i]=new string[PicTips[0].Length];
							PicTips[0].CopyTo(PicTips[i],0);
						}
					}
					else
					{ 
						PicList[i]=LoadImageSet(i);
					}
					if(PicList[i]==null)
					{
						PicList[i]=null;
						Pics[i].Image=null;
						ToolTipAll[i].SetText("");
					}
					else
					{
						if(DispOffset[i]==-1)
						{
							for(int j=0; j<NumY*NumX; j++)
							{
								if(SerType[i]==SerType[j] && i!=j)
								{
									DispOffset[i]=DispOffset[j];
									j = NumY*NumX;
								}
							}

						}
							ResizeBox(i%NumX, i/NumX, PicList[i][0]);
						ScrollSet(0, i);
						Application.DoEvents();
					}
				}
			}
			// Forces collection so dropped image sets release their memory now.
			System.GC.Collect();
		}
		
		/// <summary>
		/// Loads the slices of pane Index from StartupPath\&lt;Dir&gt;\&lt;series&gt;. Returns null
		/// if the folder is missing or holds no .jpg.
		/// </summary>
		Image[] LoadImageSet(int Index)
		{
			string PathName = Application.StartupPath + "\\" + NewPatient[Index].Dir + @"\" + NewSeries[Index];
			DirectoryInfo dir = new DirectoryInfo(PathName);
			if(!dir.Exists)
				return null;
			FileInfo[] Files = dir.GetFiles("*.jpg");
			if(Files.Length==0)
				return null;
			progressBar1.Value=0;
			progressBar1.Maximum=Files.Length;
			progressBar1.Visible=true;
			Image[] LoadedImages = new Image[Files.Length];
			PicRegions[Index] = new int[Files.Length];
			PicTips[Index] = new string[Files.Length];
			// Tip text falls back from the patient note (folder name without '!', plus .txt, in
			// the root), to the series note, to a per-slice .txt.
			string Text = "";
			string Title = NewPatient[Index].Dir;
			if(Title[0]=='!')
				Title = Title.TrimStart(new char[]{'!'});
			FileInfo txt=new FileInfo(Application.StartupPath + "\\" + Title + ".txt");
			if(txt.Exists)
			{
				StreamReader sr=txt.OpenText();
				Text=sr.ReadToEnd();
				sr.Close();
			}
			txt=new FileInfo(Application.StartupPath + "\\" + NewPatient[Index].Dir + @"\" + NewSeries[Index] + ".txt");
			if(txt.Exists)
			{
				StreamReader sr=txt.OpenText();
				Text=sr.ReadToEnd();
				sr.Close();
			}
			// Slices must be named 0001.jpg upward with no gaps: the loop runs as many times as
			// there are .jpg files, so with only 0001 and 0003, 0002 is looked for and 0003 is
			// never loaded.
			for(int i=1;i<=Files.Length;i++)
			{
				FileInfo pic;
				pic=new FileInfo(PathName + "\\" + i.ToString("D4") + ".jpg");
				if(pic.Exists)
				{
					LoadedImages[i-1] = Image.FromFile(PathName + "\\" + i.ToString("D4") + ".jpg");
					PicRegions[Index][i-1] = 0;
					PicTips[Index][i-1] = Text;
					txt=new FileInfo(PathName + "\\" + i.ToString("D4") + ".txt");
					if(txt.Exists)
					{
						StreamReader sr=txt.OpenText();
						PicTips[Index][i-1]=sr.ReadToEnd();
						sr.Close();
					}
				}
				else
				{
					// A missing plain file is looked for as 0001-A.jpg to -E; if several letters
					// exist the last one found wins, and if none does the slice stays null with
					// region 0.
					for(char j='A';j<='E';j++)
					{
						pic=new FileInfo(PathName + "\\" + i.ToString("D4") + "-" + j + ".jpg");
						if(pic.Exists)
						{
							LoadedImages[i-1]=Image.FromFile(PathName + "\\" + i.ToString("D4") + "-" + j + ".jpg");
							PicRegions[Index][i-1]=(int)j;
							PicTips[Index][i-1]=Text;
							txt=new FileInfo(PathName + "\\" + i.ToString("D4") + "-" + j + ".txt");
							if(txt.Exists)
							{
								StreamReader sr=txt.OpenText();
								PicTips[Index][i-1]=sr.ReadToEnd();
								sr.Close();
							}
						}
					}
				}
				progressBar1.Value+=1;
			}
			progressBar1.Visible=false;
			return LoadedImages;
		}

		/// <summary>
		/// Hides all 25 panes, then SetComments and ResizeBoxes show the ones the new grid uses and
		/// SetNewSets fills any new panes; NewX*NewY must not exceed 25.
		/// </summary>
		public void SetDisplayMode(int NewX, int NewY)
		{
			NumX=NewX;
			NumY=NewY;
			for(int i=0;i<25;i++)
			{
				Pics[i].Visible=false;
				PicsFake[i].Visible=false;
			}
			SetComments(CommentMode);
			ResizeBoxes();
			SetNewSets();
		}

		/// <summary>
		/// Records the start point and pane for dragging and the wheel.
		/// </summary>
		private void Pics_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			((PictureBox)sender).Focus();
			LastY=e.Y;
			LastPicBox = sender;
		}

		/// <summary>
		/// One step per move event, whatever the distance: down is +1, up is -1; WhichBox stays -1
		/// if the sender is outside the grid.
		/// </summary>
		private void Pics_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button==System.Windows.Forms.MouseButtons.Left)
			{
				int WhichBox=-1;
				for(int i=0;i<NumX*NumY;i++)
					if(sender==Pics[i] || sender==PicsFake[i])
					WhichBox=i;
				if(e.Y-LastY > 0) ScrollSet(1, WhichBox);
				if(e.Y-LastY < 0) ScrollSet(-1, WhichBox);
				LastY=e.Y;
			}
		}

		/// <summary>
		/// Wheel up has a positive Delta and steps -1; the pane comes from LastPicBox, not the
		/// sender.
		/// </summary>
		private void Pics_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int WhichBox=-1;
			for(int i=0;i<NumX*NumY;i++)
				if(LastPicBox==Pics[i] || LastPicBox==PicsFake[i])
				WhichBox=i;
			ScrollSet(-Math.Sign(e.Delta), WhichBox);
		}
		
		private void Pics_MouseLeave(object sender, System.EventArgs e)
		{
			// Do nothing
		}

		/// <summary>
		/// Used only in OneComment mode while the form is active; it finds the pane, clamps the
		/// offset to the last slice and places the shared comment the way ResizeBox places per-pane
		/// ones.
		/// </summary>
		private void Pics_MouseEnter(object sender, System.EventArgs e)
		{
			if(!Active) return;
			if(CommentMode!=CommentModeEnum.OneComment) return;
			int WhichBox=-1;
			for(int i=0;i<25;i++)
				if(sender==Pics[i] || sender==PicsFake[i])
				{
					WhichBox=i;
					i = 25;
				}
			if(Pics[WhichBox].Image==null) return;
			int DI=DispOffset[WhichBox];
			if(DI>=PicList[WhichBox].Length) DI=PicList[WhichBox].Length-1;
			if(PicTips[WhichBox][DI].Length>0)
			{
				ToolTip.Visible=true;
				((PictureBox)sender).Focus();
				Point TempPoint=this.PointToScreen(new Point(PicsFake[WhichBox].Left,PicsFake[WhichBox].Top));
				ToolTip.Left=TempPoint.X+2;
				ToolTip.Top=TempPoint.Y+2*PicsFake[WhichBox].Height/3+2;
				ToolTip.Width=PicsFake[WhichBox].Width-4;
				ToolTip.Height=(int)(PicsFake[WhichBox].Height/3)-3;
				if(WhichBox==0) ToolTip.Height-=((ClientRectangle.Height-(IsSplitPane?0:PatientList.Top+PatientList.Height)-(IsSplitPane?PatientList.Height:0))/NumY)/25;
				ToolTip.SetText(PicTips[WhichBox][DI]);
				ToolTip.UpdateFont();
			}
			else ToolTip.Visible=false;
		}

		/// <summary>
		/// A right click opens the series menu with entries enabled only where this patient has
		/// that series folder. The following block runs for every button and maps a frame to its
		/// Pics, since SerMenuClick looks LastPicBox up among Pics only.
		/// </summary>
		private void Pics_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button==System.Windows.Forms.MouseButtons.Right)
			{
				int WhichBox=-1;
				for(int i=0;i<NumX*NumY;i++)
					if(sender==Pics[i] || sender==PicsFake[i])
					WhichBox=i;
				if(CurPatient[WhichBox]==null) return;
				foreach(MenuItem mi in this.SeriesMenu.MenuItems)
				{
					DirectoryInfo dir=new DirectoryInfo(Application.StartupPath + "\\" + CurPatient[WhichBox].Dir + @"\" + mi.Text);
					mi.Enabled = dir.Exists;
				}
				this.SeriesMenu.Show(((PictureBox)sender), new System.Drawing.Point(e.X, e.Y));
			}
			{
				for(int i = 0; i < NumX*NumY; i++)
					if(sender==PicsFake[i])
					sender=Pics[i];
				LastPicBox = sender;
			}
		}

		/// <summary>
		/// In CheckedOnly the row is turned into its checked ordinal through TpPatList, and an
		/// unchecked row leaves BasePatient unchanged; the choice is mirrored to the linked form
		/// before this one updates.
		/// </summary>
		private void PatientList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(PatientList.SelectedIndices.Count==0) return;
			if(ListMode==ListModeEnum.CheckedOnly)
			{
				for(int i = 0; i < TpPatList.Count; i++)
					if ((int)(TpPatList[i]) == PatientList.SelectedIndices[0])
						BasePatient = i;
			}
			else
				BasePatient=PatientList.SelectedIndices[0];
			
			if(IsSplitPane)
				OrigForm.SelectPatient(BasePatient);

			if(SplitForm!=null)
				SplitForm.SelectPatient(BasePatient);

			SelectPatient(BasePatient);
		}

		/// <summary>
		/// DoEvents lets the panes repaint, and focus returns to pane 0 so the wheel keeps working.
		/// </summary>
		public void SelectPatient(int NewPatient)
		{
			BasePatient=NewPatient;
			SetNewSets();
			Application.DoEvents();
			Pics[0].Focus();
		}

		/// <summary>
		/// Sets each pane's targets from PatMode and BasePatient, highlights their rows, then calls
		/// ReloadImages.
		/// </summary>
		void SetNewSets()
		{
			for(int i=0;i<PatientList.Items.Count; i++)
				PatientList.Items[i].BackColor=Color.White;
			for(int i=0;i<NumX*NumY;i++)
			{
				if(PatMode!=PatModeEnum.SinglePatient)
					NewSeries[i]=CurSeries[0];
				if(PatMode!=PatModeEnum.SingleSeries)
					NewPatient[i]=GetPatientIndex(BasePatient);
				else
					NewPatient[i]=GetPatientIndex(BasePatient+i);
				if(NewPatient[i]!=null)
				{
					if(CurPatient[i]==null || !NewPatient[i].Eq(CurPatient[i]))
					{
						int Count = 0;
						// When a pane's patient changes, a series named in Exception1List is
						// blanked; Count always equals j.
						for(int j = 0; j < Exception1List.Length; j++)
							if(NewSeries[i] == Exception1List[Count ++])
								NewSeries[i] = "";
					}
					for(int j=0;j<PatientList.Items.Count;j++)
					{
						if(ListMode==ListModeEnum.FullList)
						{
							if(((stPatient)PatientsFull.GetValueList()[j]).Eq(NewPatient[i]))
								PatientList.Items[j].BackColor=Color.LightBlue;
						}
						else
						{
							if(((stPatient)Patients.GetValueList()[j]).Eq(NewPatient[i]))
								PatientList.Items[j].BackColor=Color.LightBlue;
						}
					}
				}
			}
			// LastRegion is saved before ReloadImages, which calls ScrollSet.
			int[] LastSave=new int[NumX*NumY];
			for(int j=0;j<NumX*NumY;j++) LastSave[j]=LastRegion[j];
			ReloadImages();
			// For example, with 'B' (66) saved and the current slice in region 'A', the pane jumps
			// to the first 'B' slice and stays put if there is none.
			if(MajorRegions)
				for(int i=0;i<NumX*NumY;i++)
					if(PicList[i]!=null)
						if(DispOffset[i]==-1 || DispOffset[i]>=PicList[i].Length || PicRegions[i][DispOffset[i]]!=LastSave[i])
							for(int j=0;j<PicList[i].Length;j++)
								if(PicRegions[i][j]==LastSave[i])
								{
									DispOffset[i]=j;
										ScrollSet(0, i);
										j=PicList[i].Length;
								}
		}

		/// <summary>
		/// In SingleSeries and SingleSet every pane's series is set, in SinglePatient only the
		/// clicked pane's; ReloadImages is called directly, so patient targets are unchanged.
		/// </summary>
		public void SerMenuClick(object sender, System.EventArgs e)
		{
			int WhichBox=-1;
			for(int i=0;i<NumX*NumY;i++)
				if(Pics[i]==LastPicBox)
				WhichBox=i;
			if(PatMode==PatModeEnum.SingleSeries)
				for(int i=0;i<25;i++)
					NewSeries[i]=((MenuItem)sender).Text;
			else if(PatMode==PatModeEnum.SinglePatient)
				NewSeries[WhichBox]=((MenuItem)sender).Text;
			else if(PatMode==PatModeEnum.SingleSet)
				for(int i=0;i<25;i++)
					NewSeries[i]=((MenuItem)sender).Text;
			ReloadImages();
			ScrollSet(0, 0);
		}

		/// <summary>
		/// Toggling CheckBoxes may raise ItemCheck, so it is done under CheckHack;
		/// UpdatePatientList then rebuilds the strip and the targets.
		/// </summary>
		public void SetListMode(ListModeEnum NewMode)
		{
			ListMode=NewMode;
			CheckHack = true;
			PatientList.CheckBoxes = NewMode==ListModeEnum.CheckedOnly;
			CheckHack = false;
			UpdatePatientList();
			ReloadImages();
		}

		/// <summary>
		/// Maps a list position to a patient, or null past the end; in CheckedOnly the position
		/// goes through TpPatList to a row of Patients.
		/// </summary>
		stPatient GetPatientIndex(int index)
		{
			if(ListMode==ListModeEnum.FullList)
			{
				if(index>=PatientsFull.Count)
					return null;
				return (stPatient)(PatientsFull.GetValueList()[index]);
			}
			else if(ListMode==ListModeEnum.LimitedList)
			{
				if(index>=Patients.Count)
					return null;
				return (stPatient)(Patients.GetValueList()[index]);

			}
			if(index>=TpPatList.Count || index<0)
				return null;
			return (stPatient)(Patients.GetValueList()[(int)(TpPatList.GetValueList()[index])]);
		}

		/// <summary>
		/// Switching to SinglePatient blanks every pane's series except pane 0's, so the others
		/// stay empty until picked from the menu.
		/// </summary>
		public void SetPatMode(PatModeEnum NewMode)
		{
			if(NewMode == PatModeEnum.SinglePatient)
				for(int i = 1; i < 25; i++)
					NewSeries[i]="";
			PatMode=NewMode;
			SetNewSets();
			ScrollSet(0, 0);
		}

		/// <summary>
		/// ItemCheck fires before the item's Checked changes, so the clicked row uses e.NewValue.
		/// TpPatList is rebuilt and BasePatient shifted so pane 0 keeps its patient: with rows 2
		/// and 5 checked and BasePatient 1 (row 5), checking row 0 makes BasePatient 2, still row
		/// 5.
		/// </summary>
		private void PatientList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			if(ListMode != ListModeEnum.CheckedOnly || CheckHack == true) return;
			int Count = 0;
			TpPatList.Clear();
			for(int i = 0; i < PatientList.Items.Count; i++)
			{
				if (e != null && i == e.Index)
				{
					CheckLookup[((stPatient)Patients.GetValueList()[i]).Title] = (e.NewValue == System.Windows.Forms.CheckState.Checked);
					if (e.NewValue == System.Windows.Forms.CheckState.Checked)
					{
						if (Count <= BasePatient) BasePatient ++;
						TpPatList.Add(Count, i);
						Count ++;
					}
					else
						if (Count <= BasePatient) BasePatient --;
				}
				else if(PatientList.Items[i].Checked == true)
				{
					TpPatList.Add(Count, i);
					Count ++;
				}
			}
			// Unchecking a row before position 0 can give -1, which is clamped to 0.
			if(BasePatient == -1)
				BasePatient = 0;
			SetNewSets();
			SaveOptions();
		}

		/// <summary>
		/// Forwarding happens only for a click on this form's own arrow in SingleSeries; the
		/// forwarded call carries this form's arrow as sender, which the other form does not match,
		/// so it goes no further.
		/// </summary>
		public void GoLeft_Click(object sender, System.EventArgs e)
		{
			if(BasePatient==0) return;
			BasePatient--;
			SetNewSets();
			Application.DoEvents();
			Pics[0].Focus();
			if(sender == GoLeft)
				if(PatMode==PatModeEnum.SingleSeries)
			{
				if(IsSplitPane)
					OrigForm.GoLeft_Click(sender, e);
				if(SplitForm!=null)
					SplitForm.GoLeft_Click(sender, e);
			}
		}

		/// <summary>
		/// In SingleSeries the last step still fills the last pane: 10 patients in a 2x2 grid give
		/// PatientCount 7, so BasePatient stops at 6 and panes show 6 to 9.
		/// </summary>
		public void GoRight_Click(object sender, System.EventArgs e)
		{
			int PatientCount;
			if(ListMode==ListModeEnum.CheckedOnly)
				PatientCount=PatientList.CheckedIndices.Count;
			else
				PatientCount=PatientList.Items.Count;
			if(PatMode==PatModeEnum.SingleSeries)
				PatientCount -= NumX*NumY-1;
			if(BasePatient >= PatientCount-1) return;
			BasePatient++;
			SetNewSets();
			Application.DoEvents();
			Pics[0].Focus();
			if(sender == GoRight)
				if(PatMode==PatModeEnum.SingleSeries)
			{
				if(IsSplitPane)
					OrigForm.GoRight_Click(sender, e);
				if(SplitForm!=null)
					SplitForm.GoRight_Click(sender, e);
			}
		}

		/// <summary>
		/// Makes this the secondary form: list at the bottom, progress bar at the top, selections
		/// forwarded to OrigFrm.
		/// </summary>
		public void EnableSplitPane(MyelForm OrigFrm)
		{
			OrigForm=OrigFrm;
			IsSplitPane=true;
			PatientList.Dock=DockStyle.Bottom;
			progressBar1.Dock=DockStyle.Top;
			ResizeBoxes();

		}

		/// <summary>
		/// The parent must be a HolderForm, or the cast throws.
		/// </summary>
		private void SplitBox_CheckedChanged(object sender, System.EventArgs e)
		{
			((HolderForm)this.Parent).ToggleSplit();
		}

		/// <summary>
		/// Overlays "title - series", slice number and total, and the region letter if any. The
		/// font grows with the cell side that limits the image: yBase 231 gives 5+231/40, about
		/// 10.8 points.
		/// </summary>
		private void Pics_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			int WhichBox=-1;
			for(int k=0;k<25;k++)
				if(sender==Pics[k])
				{
					WhichBox=k;
					k=25;
				}
			int i=WhichBox;
			if(Pics[i]==null) return;
			if(PicList[i]==null) return;
			if(NewPatient[i]==null) return;
			int DI=DispOffset[i];
			if(DI>=PicList[i].Length) DI=PicList[i].Length-1;
			if(DI==-1) return;
			if(PicList[i][DI]==null) return;
			Graphics g=e.Graphics;
			int BarStFix=IsSplitPane?0:(PatientList.Top+PatientList.Height);
			int BarEndFix=IsSplitPane?PatientList.Height:0;
			float xBase=this.ClientRectangle.Width/NumX;
			float yBase=(ClientRectangle.Height-BarStFix-BarEndFix)/NumY;
			float scalefac=((float)(Pics[i].Image.Width))/((float)(Pics[i].Image.Height));
			float scalediv=scalefac/(xBase/yBase);
			Font fontN;
			if(scalediv<1)
				fontN=new Font("Arial", 5+yBase/40);
			else
				fontN=new Font("Arial", 5+xBase/40);
			if(PicRegions[i][DI]==0)
				g.DrawString(NewPatient[i].Title + " - " + NewSeries[i] + "\n" + (DI+1) + "/" + PicList[i].Length,
					fontN, TextBrush, 0, 0);
			else
				g.DrawString(NewPatient[i].Title + " - " + NewSeries[i] + "\n" + (DI+1) + "/" + PicList[i].Length + ", " + (char)(PicRegions[i][DI]),
					fontN, TextBrush, 0, 0);
			fontN.Dispose();
		}

		private void Pics_LostFocus(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Marks the form active, then refreshes the single comment for the focused pane.
		/// </summary>
		private void Pics_GotFocus(object sender, System.EventArgs e)
		{
			Active = true;
			Pics_MouseEnter(sender, e);
		}

		private void Form_GotFocus(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Restores focus and the comment shown for pane 0, plus all per-pane comments in
		/// AllComments mode.
		/// </summary>
		public void Reactivated()
		{
			Active=true;
			Pics[0].Focus();
			Pics_MouseEnter(Pics[0], null);
			if(CommentMode==CommentModeEnum.AllComments)
			{
				for(int i=0;i<NumX*NumY;i++)
					ToolTipAll[i].Visible=true;
				this.Focus();
				Pics[0].Focus();
			}
		}
		/// <summary>
		/// Comments stay visible while any per-pane comment window reports itself active.
		/// </summary>
		public void Deactivated()
		{
			Active=false;
			for(int i = 0; i < 25; i ++)
				if(ToolTipAll[i].Active) return;
			ToolTip.Visible=false;
			for(int i=0;i<25;i++)
				ToolTipAll[i].Visible=false;
		}
		
		/// <summary>
		/// Hides every comment, then in AllComments fills and places one per pane with its current
		/// slice's text; ResizeBoxes repositions them afterwards.
		/// </summary>
		public void SetComments(CommentModeEnum NewCommentMode)
		{
			CommentMode=NewCommentMode;
			ToolTip.Visible=false;
			for(int i=0;i<25;i++)
				ToolTipAll[i].Visible=false;
			if(CommentMode==CommentModeEnum.AllComments)
			{
				for(int i=0;i<NumX*NumY;i++)
				{
					if(PicList[i]==null)
						ToolTipAll[i].SetText("");
					else
					{
						int DI=DispOffset[i];
						if(DI>=PicList[i].Length) DI=PicList[i].Length-1;
						if(DI==-1)
							ToolTipAll[i].SetText("");
						else
							ToolTipAll[i].SetText(PicTips[i][DI]);
					}
					ToolTipAll[i].Visible=true;
					Point TempPoint=this.PointToScreen(new Point(PicsFake[i].Left,PicsFake[i].Top));
					ToolTipAll[i].Left=TempPoint.X+2;
					ToolTipAll[i].Top=TempPoint.Y+2*PicsFake[i].Height/3+2;
					ToolTipAll[i].Width=PicsFake[i].Width-4;
					ToolTipAll[i].Height=(int)(PicsFake[i].Height/3)-3;
					if(i==0) ToolTipAll[i].Height-=((ClientRectangle.Height-(IsSplitPane?0:PatientList.Top+PatientList.Height)-(IsSplitPane?PatientList.Height:0))/NumY)/25;
				}
				ResizeBoxes();
			}
			this.Focus();
			Pics[0].Focus();
		}

		/// <summary>
		/// Reads Myelination.ini from the working directory as key=value lines; a value is cut at
		/// its first '=' by the split.
		/// </summary>
		void LoadOptions()
		{
			FileInfo info=new FileInfo("Myelination.ini");
			if(!info.Exists) return;
			StreamReader sr=info.OpenText();
			string Line;
			while((Line = sr.ReadLine()) != null)
			{
				string[] Exp = Line.Split(new char[]{'='});
				if(Exp[0]=="Hash") AllowedHash=Exp[1];
				if(Exp[0]=="Exception1") Exception1List=Exp[1].Split(new char[]{','});
				if(Exp[0]=="Exception2") Exception2=Exp[1];
				if(Exp[0]=="CheckedItems")
				{
					string[] TempSplit = Exp[1].Split(new char[]{'|'});
					foreach(string x in TempSplit)
						if(x!="") CheckLookup[x]=true;
				}
				if(Exp[0]=="SeriesOrder")
				{
					SeriesOrder=Exp[1];
				}
			}
			sr.Close();
		}

		/// <summary>
		/// Rewrites the ini with a fixed key order, keeping the stored values and replacing only
		/// CheckedItems; keys not named here are dropped. The locals shadow the fields, so the
		/// file's ListMode, SeriesOrder and Exception2 are written, not the form's.
		/// </summary>
		void SaveOptions()
		{
			FileInfo info=new FileInfo("Myelination.ini");
			string HashKey="";
			string Title="";
			string Exception1="";
			string Exception2="";
			string CheckedItems="";
			string ListMode="";
			string PatMode="";
			string StartSer="";
			string DisplayMode="";
			string StartMode="";
			string SeriesOrder="";
			if(info.Exists)
				{
				StreamReader sr=info.OpenText();
				string Line;
				while((Line = sr.ReadLine()) != null)
					{
					string[] Exp = Line.Split(new char[]{'='});
					if(Exp[0]=="Hash") HashKey=Exp[1];
					if(Exp[0]=="Title") Title=Exp[1];
					if(Exp[0]=="ListMode") ListMode=Exp[1];
					if(Exp[0]=="SeriesMode") PatMode=Exp[1];
					if(Exp[0]=="StartSeries") StartSer=Exp[1];
					if(Exp[0]=="DisplayMode") DisplayMode=Exp[1];
					if(Exp[0]=="StartMode") StartMode=Exp[1];
					if(Exp[0]=="SeriesOrder") SeriesOrder=Exp[1];
					if(Exp[0]=="Exception1") Exception1=Exp[1];
					if(Exp[0]=="Exception2") Exception2=Exp[1];
				}
				sr.Close();
			}
			// Each title ends with '|', and LoadOptions skips the empty piece this leaves.
			foreach(object Key in CheckLookup.Keys)
				if((bool)CheckLookup[Key])
				CheckedItems += Key + "|";
			StreamWriter sw=info.CreateText();
			sw.WriteLine("Title="+Title);
			sw.WriteLine("DisplayMode="+DisplayMode);
			sw.WriteLine("StartMode="+StartMode);
			sw.WriteLine("ListMode="+ListMode);
			sw.WriteLine("SeriesMode="+PatMode);
			sw.WriteLine("StartSeries="+StartSer);
			sw.WriteLine("Hash="+HashKey);
			sw.WriteLine("CheckedItems="+CheckedItems);
			sw.WriteLine("SeriesOrder="+SeriesOrder);
			sw.WriteLine("Exception1="+Exception1);
			sw.WriteLine("Exception2="+Exception2);
			sw.Close();
		}

		/// <summary>
		/// Keys are copied out first so the table is not modified while its keys are enumerated.
		/// </summary>
		public void ClearChecked()
		{
			string[] keys=new string[CheckLookup.Keys.Count];
			int KeyIndex=0;
			foreach(object Key in CheckLookup.Keys)
				keys[KeyIndex++]=(string)Key;
			KeyIndex=0;
			for(;KeyIndex<keys.Length;KeyIndex++)
				CheckLookup[keys[KeyIndex]]=false;
			
			SaveOptions();

			UpdatePatientList();
			if(CommentMode==CommentModeEnum.OneComment)
				ToolTip.Visible=false;
		}

		/// <summary>
		/// Every pane's target region is reset to 'A' (65) before reloading.
		/// </summary>
		public void SetMajorRegions(bool Newreg)
		{
			this.MajorRegions = Newreg;
			for(int i = 0; i < 25; i++)
				LastRegion[i] = (int)'A';
			ReloadImages();
			ScrollSet(0, 0);
		}
	}
}
