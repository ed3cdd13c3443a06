/*
 * A Windows Forms viewer that pages through stacks of JPEG slices kept in folders beside the
 * executable: each top-level folder is a patient whose name carries an age and a title, and each
 * subfolder is a series of numbered slices with optional text notes. Load reads the ini options,
 * builds the sorted patient lists and the series menu, and can check an MD5 over the folder tree,
 * a date window and the splash image, quitting on a mismatch. The window is a grid of up to 25
 * cells. SetNewSets gives each cell a patient and series, through the cache in LoadSeries.
 * ScrollSet moves a cell by slice or by lettered level and copies the move to linked cells of the
 * same plane. Drags, the wheel, the arrow images, the menus and the patient list all feed these
 * two methods, while note forms cover a cell's lower third or the whole cell.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace Myelination
{
	public class HolderForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Windows Forms runs its message loop on a single-threaded apartment; the constructor
		/// builds every cell before Run shows the form.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new HolderForm());
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem FileMenu;
		private System.Windows.Forms.MenuItem OptionsMenu;
		private System.Windows.Forms.MenuItem FullList;
		private System.Windows.Forms.MenuItem LimitedList;
		private System.Windows.Forms.MenuItem CheckedOnly;
		private System.Windows.Forms.MenuItem SingleSeries;
		private System.Windows.Forms.MenuItem SinglePatient;
		private System.Windows.Forms.MenuItem SingleSet;
		private System.Windows.Forms.MenuItem WindowMode;
		private WndPicker PickWnd;
		private System.Windows.Forms.MenuItem Exit;
		private System.Windows.Forms.MenuItem CommentModeItem;
		private System.Windows.Forms.MenuItem NoComments;
		private System.Windows.Forms.MenuItem SingleComments;
		private System.Windows.Forms.MenuItem MultiComments;
		private System.Windows.Forms.MenuItem ClearChecked;
		private System.Windows.Forms.PictureBox GoRight;
		private System.Windows.Forms.PictureBox GoLeft;
		private System.Windows.Forms.MenuItem WholeComments;
		private System.Windows.Forms.MenuItem RevertForm;
		/// <summary>
		/// Set on the first Activated event, so the one-time setup there, including the second
		/// LoadOptions and the splash, runs only once.
		/// </summary>
		private bool Init;
		/// <summary>
		/// The whole ini Hash value; the first activation reads its last ten characters to decide
		/// on the splash.
		/// </summary>
		private string HashCode;
		public Splash InitSplash;
		private System.Windows.Forms.ColumnHeader columnHeader1;

		private System.Windows.Forms.ProgressBar progressBar1;
		/// <summary>
		/// One picture per cell, indexed row by row as y*NumX+x. All 25 exist from the start; only
		/// the first NumX*NumY are placed and shown.
		/// </summary>
		private System.Windows.Forms.PictureBox[] Pics;
		/// <summary>
		/// Framed black boxes that fill each whole cell behind its picture, so the cell keeps a
		/// border and still takes mouse events where the fitted image leaves space.
		/// </summary>
		private System.Windows.Forms.PictureBox[] PicsFake;

		/// <summary>
		/// Standard-list patients keyed by zero-padded age in days plus folder name, so enumeration
		/// runs from youngest to oldest.
		/// </summary>
		SortedList Patients;
		SortedList PatientsFull;
		/// <summary>
		/// Distinct series folder names across all patients, used as key and value, so the series
		/// menu gets them in sorted order.
		/// </summary>
		SortedList Series;
		/// <summary>
		/// Checked-only mode: maps each rank among the checked items (0, 1, ...) to that item's
		/// position in the list, which is also its position in Patients.
		/// </summary>
		SortedList TpPatList;

		System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

		/// <summary>
		/// Its MD5, as 32 hex digits, is compared with the first 32 characters of the ini Hash;
		/// only on a mismatch does Load hash the folder tree.
		/// </summary>
		private static readonly byte[] MasterKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };

		/// <summary>
		/// Title to checked flag. Keyed by Title, so folders that share a title share one check
		/// mark; SaveOptions writes the true entries back to the ini.
		/// </summary>
		private Hashtable CheckLookup;
		private MenuItem PatientListSel;
		private ListView PatientList;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		System.Drawing.Brush TextBrush;
		public string[] CurSeries;

		/// <summary>
		/// Series shown in each cell, or null when the cell has no patient, no series name, or a
		/// folder with no .jpg files.
		/// </summary>
		stSeries[] WindowContents;

		/// <summary>
		/// Highest level code over the loaded cells, recomputed in SetNewSets; ScrollSet caps level
		/// stepping at it.
		/// </summary>
		int AppMaxRegion;

		/// <summary>
		/// Cache of loaded series keyed by patient folder, "/", series name. Entries are only
		/// added, so each series is read from disk once.
		/// </summary>
		Hashtable ImLookup;

		public int NumX = 3, NumY = 2;

		/// <summary>
		/// Slice index shown in each cell; -1 marks a blank cell, where the wanted level is missing
		/// or a sheet runs past the end.
		/// </summary>
		int[] DispOffset;

		/// <summary>
		/// Y of the last mouse event over a cell; Pics_MouseMove compares against it to choose the
		/// scroll direction.
		/// </summary>
		int LastY;
		/// <summary>
		/// Position of the first patient on screen within the current list. In compare mode cell i
		/// shows BasePatient+i, in the other modes every cell shows BasePatient; in checked-only
		/// mode it counts checked items only.
		/// </summary>
		public int BasePatient;

		/// <summary>
		/// Level code each cell last showed, so a change of series or patient can return to the
		/// same level.
		/// </summary>
		int[] LastRegion;

		public bool LinkSets = true;

		public ToolTipForm ToolTip;
		public ToolTipForm[] ToolTipAll;

		/// <summary>
		/// True while the form or a cell has focus; Pics_MouseEnter shows the single note only
		/// then.
		/// </summary>
		private bool Active;
		/// <summary>
		/// Set while the code itself changes check boxes, so PatientList_ItemCheck ignores those
		/// events and leaves CheckLookup and BasePatient alone.
		/// </summary>
		private bool CheckHack;
		private MenuItem MajorRegionsSel;
		private MenuItem LinkSetsSel;
		private MenuItem AltNamesSel;

		private string[] Exception1List;
		private string Exception2;
		/// <summary>
		/// Set by SetComments for Whole Comments mode, which otherwise runs as AllComments; with a
		/// big note it hides the cell's picture.
		/// </summary>
		private bool WholeCommentsOnly;

		/// <summary>
		/// Chooses Title1 (true) or Title2 (false) for list entries and cell captions.
		/// </summary>
		public bool NamePrim = true;

		public enum PatModeEnum { SinglePatient, SingleSeries, SingleSet };
		public enum ListModeEnum { FullList, LimitedList, CheckedOnly };
		/// <summary>
		/// WholeComments is only a request: SetComments stores it as AllComments plus
		/// WholeCommentsOnly.
		/// </summary>
		public enum CommentModeEnum { NoComments, OneComment, AllComments, WholeComments };

		/// <summary>
		/// Patient behind each list item, in list order, so SetNewSets can highlight the items
		/// whose patient is on screen.
		/// </summary>
		private stPatient[] CurPatients;

		/// <summary>
		/// Comma-separated series names from the ini that head the series menu.
		/// </summary>
		private string SeriesOrder = "";

		/// <summary>
		/// The ini Hash value; Load reads a 32-digit MD5 and three 8-digit fields from it at
		/// offsets 0, 32, 40 and 48.
		/// </summary>
		private string AllowedHash;

		public bool MajorRegions;

		
		private System.Windows.Forms.ContextMenu SeriesMenu;
		private System.Windows.Forms.MenuItem DisplayMode;
		public bool QuitNow;
		public ListModeEnum ListMode;
		public PatModeEnum PatMode;
		/// <summary>
		/// Picture or note that last took a click, with frames mapped to their picture; the wheel
		/// and the series menu use it to find the cell.
		/// </summary>
		private object LastPicBox;
		public CommentModeEnum CommentMode;

		public class stPatient
		{
			public string Dir;
			public int Age;
			public string Title;
			public string Title1;
			public string Title2;

			/// <summary>
			/// Matches on folder, age and title; Title1 and Title2 are split from Title, so they
			/// need no separate check.
			/// </summary>
			public bool Eq(stPatient a)
			{
				if (a.Dir != this.Dir) return false;
				if (a.Age != this.Age) return false;
				if (a.Title != this.Title) return false;
				return true;
			}
		}

		public enum SerTypeEn { None, Ax, Sag, Cor };
		
		public class stSeries
		{
			public string SeriesName;
			public string PatientName;
			public stPatient Patient;
			public SerTypeEn Type;
			/// <summary>
			/// Number of .jpg files in the folder, which also sets how many slice numbers are
			/// tried.
			/// </summary>
			public int Length;
			public System.Drawing.Image[] Images;
			/// <summary>
			/// Per slice: 0 for a plain NNNN.jpg, else the character code of the level letter, such
			/// as 65 for A.
			/// </summary>
			public int[] Regions;
			public string[] Tips;
			/// <summary>
			/// Level code taken from the last lettered file found, 0 when no slice is lettered.
			/// </summary>
			public int MaxRegion;
		}

		/// <summary>
		/// Builds all 25 cells and their handlers up front; the grid size only decides how many are
		/// placed and shown.
		/// </summary>
		public HolderForm()
		{
			// Runs first so the menu and designer controls exist, and sit above the cells added
			// after them.
			InitializeComponent();

			AppMaxRegion = 0;

			ToolTipAll = new ToolTipForm[25];
			// A single shared note that follows the pointer in OneComment mode, beside the 25
			// per-cell notes made in the loop.
			ToolTip = new ToolTipForm(this);

			LastPicBox = null;
			
			Patients = new SortedList();
			
			CheckLookup = new Hashtable();

			PatientsFull = new SortedList();

			Series = new SortedList();

			TpPatList = new SortedList();

			Pics = new System.Windows.Forms.PictureBox[25];

			PicsFake = new System.Windows.Forms.PictureBox[25];

			LastRegion = new int[25];
			CurSeries = new string[25];
			WindowContents = new stSeries[25];
			DispOffset = new int[25];

			this.GotFocus+=new EventHandler(Form_GotFocus);

			for (int i=0; i<25; i++)
			{
				// Each picture stretches its image; ResizeBox sizes the box itself to the image's
				// shape, so the stretch keeps the aspect.
				Pics[i] = new PictureBox();

				Pics[i].SizeMode = PictureBoxSizeMode.StretchImage;
				Pics[i].BorderStyle = System.Windows.Forms.BorderStyle.None;
				Pics[i].BackColor = System.Drawing.Color.Black;

				Pics[i].MouseDown += new MouseEventHandler(Pics_MouseDown);
				Pics[i].MouseMove += new MouseEventHandler(Pics_MouseMove);
				Pics[i].MouseWheel += new MouseEventHandler(Pics_MouseWheel);
				Pics[i].MouseUp += new MouseEventHandler(Pics_MouseUp);
				Pics[i].MouseEnter += new EventHandler(Pics_MouseEnter);
				Pics[i].MouseLeave+=new EventHandler(Pics_MouseLeave);
				Pics[i].LostFocus+=new EventHandler(Pics_LostFocus);
				Pics[i].GotFocus+=new EventHandler(Pics_GotFocus);
				Pics[i].Paint+=new PaintEventHandler(Pics_Paint);
                // Controls added earlier sit higher in z-order, so each picture lies above its
                // frame, and the list and arrows from InitializeComponent lie above both.
                Controls.Add(Pics[i]);

				// Frames get enter, focus and mouse-up handlers but no drag, wheel or paint
				// handlers.
				PicsFake[i] = new PictureBox();
				PicsFake[i].BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
				PicsFake[i].BackColor = System.Drawing.Color.Black;

				PicsFake[i].MouseEnter += new EventHandler(Pics_MouseEnter);
				PicsFake[i].MouseLeave+=new EventHandler(Pics_MouseLeave);
				PicsFake[i].GotFocus+=new EventHandler(Pics_GotFocus);
				PicsFake[i].LostFocus+=new EventHandler(Pics_LostFocus);
				PicsFake[i].MouseUp+=new MouseEventHandler(Pics_MouseUp);

				this.Controls.Add(PicsFake[i]);

				ToolTipAll[i] = new ToolTipForm(this);
				CurSeries[i]="";
				DispOffset[i]=0;
				LastRegion[i]=0;


			}
			
			TextBrush=new System.Drawing.SolidBrush(System.Drawing.Color.White);

			ImLookup = new Hashtable();


		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HolderForm));
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.FileMenu = new System.Windows.Forms.MenuItem();
			this.Exit = new System.Windows.Forms.MenuItem();
			this.PatientListSel = new System.Windows.Forms.MenuItem();
			this.FullList = new System.Windows.Forms.MenuItem();
			this.LimitedList = new System.Windows.Forms.MenuItem();
			this.CheckedOnly = new System.Windows.Forms.MenuItem();
			this.DisplayMode = new System.Windows.Forms.MenuItem();
			this.SinglePatient = new System.Windows.Forms.MenuItem();
			this.SingleSeries = new System.Windows.Forms.MenuItem();
			this.SingleSet = new System.Windows.Forms.MenuItem();
			this.CommentModeItem = new System.Windows.Forms.MenuItem();
			this.NoComments = new System.Windows.Forms.MenuItem();
			this.SingleComments = new System.Windows.Forms.MenuItem();
			this.MultiComments = new System.Windows.Forms.MenuItem();
			this.WholeComments = new System.Windows.Forms.MenuItem();
			this.OptionsMenu = new System.Windows.Forms.MenuItem();
			this.MajorRegionsSel = new System.Windows.Forms.MenuItem();
			this.LinkSetsSel = new System.Windows.Forms.MenuItem();
			this.AltNamesSel = new System.Windows.Forms.MenuItem();
			this.WindowMode = new System.Windows.Forms.MenuItem();
			this.ClearChecked = new System.Windows.Forms.MenuItem();
			this.RevertForm = new System.Windows.Forms.MenuItem();
			this.GoRight = new System.Windows.Forms.PictureBox();
			this.GoLeft = new System.Windows.Forms.PictureBox();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.PatientList = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.SeriesMenu = new System.Windows.Forms.ContextMenu();
			((System.ComponentModel.ISupportInitialize)(this.GoRight)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GoLeft)).BeginInit();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.FileMenu,
																					  this.PatientListSel,
																					  this.DisplayMode,
																					  this.CommentModeItem,
																					  this.OptionsMenu,
																					  this.WindowMode,
																					  this.ClearChecked,
																					  this.RevertForm});
			// 
			// FileMenu
			// 
			this.FileMenu.Index = 0;
			this.FileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.Exit});
			this.FileMenu.Text = "&File";
			// 
			// Exit
			// 
			this.Exit.Index = 0;
			this.Exit.Text = "E&xit";
			this.Exit.Click += new System.EventHandler(this.Exit_Click);
			// 
			// PatientListSel
			// 
			this.PatientListSel.Index = 1;
			this.PatientListSel.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.FullList,
																							this.LimitedList,
																							this.CheckedOnly});
			this.PatientListSel.Text = "Standard List";
			// 
			// FullList
			// 
			this.FullList.Index = 0;
			this.FullList.RadioCheck = true;
			this.FullList.Text = "Expanded List";
			this.FullList.Click += new System.EventHandler(this.FullList_Click);
			// 
			// LimitedList
			// 
			this.LimitedList.Checked = true;
			this.LimitedList.Index = 1;
			this.LimitedList.RadioCheck = true;
			this.LimitedList.Text = "Standard List";
			this.LimitedList.Click += new System.EventHandler(this.LimitedList_Click);
			// 
			// CheckedOnly
			// 
			this.CheckedOnly.Index = 2;
			this.CheckedOnly.RadioCheck = true;
			this.CheckedOnly.Text = "Checked Only";
			this.CheckedOnly.Click += new System.EventHandler(this.CheckedOnly_Click);
			// 
			// DisplayMode
			// 
			this.DisplayMode.Index = 2;
			this.DisplayMode.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.SinglePatient,
																						this.SingleSeries,
																						this.SingleSet});
			this.DisplayMode.Text = "Compare Mode";
			// 
			// SinglePatient
			// 
			this.SinglePatient.Index = 0;
			this.SinglePatient.RadioCheck = true;
			this.SinglePatient.Text = "Case Mode (Single Patient, Multiple Series)";
			this.SinglePatient.Click += new System.EventHandler(this.SinglePatient_Click);
			// 
			// SingleSeries
			// 
			this.SingleSeries.Checked = true;
			this.SingleSeries.Index = 1;
			this.SingleSeries.RadioCheck = true;
			this.SingleSeries.Text = "Compare Mode (Multiple Patients, Single Series)";
			this.SingleSeries.Click += new System.EventHandler(this.SingleSeries_Click);
			// 
			// SingleSet
			// 
			this.SingleSet.Index = 2;
			this.SingleSet.RadioCheck = true;
			this.SingleSet.Text = "Sheet Mode (Single Patient, Single Series)";
			this.SingleSet.Click += new System.EventHandler(this.SingleSet_Click);
			// 
			// CommentModeItem
			// 
			this.CommentModeItem.Index = 3;
			this.CommentModeItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.NoComments,
																							this.SingleComments,
																							this.MultiComments,
																							this.WholeComments});
			this.CommentModeItem.Text = "No Comments";
			// 
			// NoComments
			// 
			this.NoComments.Checked = true;
			this.NoComments.Index = 0;
			this.NoComments.RadioCheck = true;
			this.NoComments.Text = "No Comments";
			this.NoComments.Click += new System.EventHandler(this.NoComments_Click);
			// 
			// SingleComments
			// 
			this.SingleComments.Index = 1;
			this.SingleComments.RadioCheck = true;
			this.SingleComments.Text = "Show Single Image Comments";
			this.SingleComments.Click += new System.EventHandler(this.SingleComments_Click);
			// 
			// MultiComments
			// 
			this.MultiComments.Index = 2;
			this.MultiComments.RadioCheck = true;
			this.MultiComments.Text = "Show All Image Comments";
			this.MultiComments.Click += new System.EventHandler(this.MultiComments_Click);
			// 
			// WholeComments
			// 
			this.WholeComments.Index = 3;
			this.WholeComments.RadioCheck = true;
			this.WholeComments.Text = "Show Whole Comments Only";
			this.WholeComments.Click += new System.EventHandler(this.WholeComments_Click);
			// 
			// OptionsMenu
			// 
			this.OptionsMenu.Index = 4;
			this.OptionsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.MajorRegionsSel,
																					   this.LinkSetsSel,
																					   this.AltNamesSel});
			this.OptionsMenu.Text = "&Options";
			// 
			// MajorRegionsSel
			// 
			this.MajorRegionsSel.Index = 0;
			this.MajorRegionsSel.Text = "Show Preset Levels Only";
			this.MajorRegionsSel.Click += new System.EventHandler(this.MajorRegionsSel_Click);
			// 
			// LinkSetsSel
			// 
			this.LinkSetsSel.Checked = true;
			this.LinkSetsSel.Index = 1;
			this.LinkSetsSel.Text = "Link Image Sets When Scrolling";
			this.LinkSetsSel.Click += new System.EventHandler(this.LinkSetsSel_Click);
			// 
			// AltNamesSel
			// 
			this.AltNamesSel.Index = 2;
			this.AltNamesSel.Text = "Alternate List Names";
			this.AltNamesSel.Click += new System.EventHandler(this.AltNamesSel_Click);
			// 
			// WindowMode
			// 
			this.WindowMode.Index = 5;
			this.WindowMode.Text = "&Window: 3x2";
			this.WindowMode.Click += new System.EventHandler(this.WindowMode_Click);
			// 
			// ClearChecked
			// 
			this.ClearChecked.Index = 6;
			this.ClearChecked.Text = "&Clear Checked Cases";
			this.ClearChecked.Visible = false;
			this.ClearChecked.Click += new System.EventHandler(this.ClearChecked_Click);
			// 
			// RevertForm
			// 
			this.RevertForm.Index = 7;
			this.RevertForm.Text = "Revert";
			this.RevertForm.Click += new System.EventHandler(this.RevertForm_Click);
			// 
			// GoRight
			// 
			this.GoRight.BackColor = System.Drawing.Color.White;
			this.GoRight.Image = ((System.Drawing.Image)(resources.GetObject("GoRight.Image")));
			this.GoRight.Location = new System.Drawing.Point(216, 183);
			this.GoRight.Name = "GoRight";
			this.GoRight.Size = new System.Drawing.Size(33, 28);
			this.GoRight.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.GoRight.TabIndex = 29;
			this.GoRight.TabStop = false;
			this.GoRight.Visible = false;
			this.GoRight.Click += new System.EventHandler(this.GoRight_Click);
			// 
			// GoLeft
			// 
			this.GoLeft.BackColor = System.Drawing.Color.White;
			this.GoLeft.Image = ((System.Drawing.Image)(resources.GetObject("GoLeft.Image")));
			this.GoLeft.Location = new System.Drawing.Point(242, 238);
			this.GoLeft.Name = "GoLeft";
			this.GoLeft.Size = new System.Drawing.Size(40, 35);
			this.GoLeft.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.GoLeft.TabIndex = 28;
			this.GoLeft.TabStop = false;
			this.GoLeft.Visible = false;
			this.GoLeft.Click += new System.EventHandler(this.GoLeft_Click);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Width = 90;
			// 
			// progressBar1
			// 
			this.progressBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.progressBar1.Location = new System.Drawing.Point(0, 529);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(824, 14);
			this.progressBar1.TabIndex = 27;
			this.progressBar1.Visible = false;
			// 
			// PatientList
			// 
			this.PatientList.BackColor = System.Drawing.SystemColors.Window;
			this.PatientList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader2});
			this.PatientList.Cursor = System.Windows.Forms.Cursors.Hand;
			this.PatientList.Dock = System.Windows.Forms.DockStyle.Top;
			this.PatientList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.PatientList.ForeColor = System.Drawing.SystemColors.ControlText;
			this.PatientList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.PatientList.LabelWrap = false;
			this.PatientList.Location = new System.Drawing.Point(0, 0);
			this.PatientList.MultiSelect = false;
			this.PatientList.Name = "PatientList";
			this.PatientList.Size = new System.Drawing.Size(824, 52);
			this.PatientList.TabIndex = 30;
			this.PatientList.UseCompatibleStateImageBehavior = false;
			this.PatientList.View = System.Windows.Forms.View.SmallIcon;
			this.PatientList.SelectedIndexChanged += new System.EventHandler(this.PatientList_SelectedIndexChanged);
			this.PatientList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.PatientList_ItemCheck);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Width = 90;
			// 
			// HolderForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(824, 543);
			this.Controls.Add(this.PatientList);
			this.Controls.Add(this.GoRight);
			this.Controls.Add(this.GoLeft);
			this.Controls.Add(this.progressBar1);
			this.Menu = this.mainMenu1;
			this.Name = "HolderForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Deactivate += new System.EventHandler(this.HolderForm_Deactivate);
			this.Resize += new System.EventHandler(this.HolderForm_Resize);
			this.Activated += new System.EventHandler(this.HolderForm_Activated);
			this.Move += new System.EventHandler(this.HolderForm_Move);
			this.Load += new System.EventHandler(this.HolderForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.GoRight)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GoLeft)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
		
		/// <summary>
		/// Applies defaults, reads the ini, scans the folder tree and builds the series menu, then
		/// shows the first patients unless a check set QuitNow.
		/// </summary>
		private void HolderForm_Load(object sender, System.EventArgs e)
		{
			SetPatMode(PatModeEnum.SingleSeries);
			SetListMode(ListModeEnum.LimitedList);
			// LoadOptions fills AllowedHash from the ini Hash line; the Substring calls below read
			// up to character 56, so that value needs at least 56 characters.
			LoadOptions();

			// The 16-byte MD5 becomes 32 uppercase hex digits for the comparison.
			string Valid = HexString(md5.ComputeHash(MasterKey), 16);
			string Allowed = AllowedHash.Substring(0, 32);
			// A match turns the tree check off; otherwise the names and sizes gathered below must
			// hash to the same 32 digits.
			bool CheckFiles = Allowed != Valid;

			// Names and sizes are packed into this 512 KiB buffer, with Pos as its filled length.
			byte[] HashData = new byte[524288];
			int Pos = 0;

			DirectoryInfo BaseDir = new DirectoryInfo(Application.StartupPath);
			// The hash depends on the order names are appended, so listings are turned to
			// ascending order where ReverseIfDescending finds them descending.
			DirectoryInfo[] PatDirs = ReverseIfDescending(BaseDir.GetDirectories("*"));

			foreach (DirectoryInfo PatDir in PatDirs)
			{
				if (CheckFiles)
					Pos = AppendName(HashData, Pos, PatDir.Name);

				bool Limited = false;
				string[] Parts;
				// A leading '!' marks a folder for the standard list; the rest splits on '_' into
				// age and title, so "!3w_Alpha$Beta" gives "3w" and "Alpha$Beta". Pieces after the
				// second are not used.
				if (PatDir.Name.Substring(0, 1) == "!")
				{
					Limited = true;
					Parts = PatDir.Name.TrimStart(new char[]{'!'}).Split(new char[]{'_'});
				}
				else
					Parts = PatDir.Name.Split(new char[]{'_'});

				// Exception2=1 in the ini swaps which folders go to the standard list.
				if (Exception2 == "1")
					Limited = !Limited;

				// Age in days: for "3w" the trimmed text "3" parses to 3, the unit "w" gives 7, so
				// Age is 21; "2y" gives 730.
				string AgeText = Parts[0].TrimEnd(new char[]{'d', 'w', 'm', 'y'});
				int AgeNum = int.Parse(AgeText);
				int AgeMult = 0;
				Parts[0] = Parts[0].Substring(Parts[0].Length-1, 1);
				if (Parts[0] == "d")
					AgeMult = 1;
				if (Parts[0] == "w")
					AgeMult = 7;
				if (Parts[0] == "m")
					AgeMult = 30;
				if (Parts[0] == "y")
					AgeMult = 365;

				stPatient Pat = new stPatient();
				Pat.Age = AgeNum*AgeMult;
				Pat.Dir = PatDir.Name;
				Pat.Title = Parts[1];
				// '$' separates the primary and alternate title; with no '$' both are the whole
				// title.
				string[] Names = Pat.Title.Split(new char[]{'$'});
				Pat.Title1 = Names[0];
				Pat.Title2 = Names[(Names.Length == 1) ? 0 : 1];

				// Both lists are keyed by age in days, then folder name, so folders of equal age,
				// such as "1w" and "7d", are both listed. The expanded list always gets every folder.
				if (Limited)
					Patients.Add(Pat.Age.ToString("D10") + Pat.Dir, Pat);
				PatientsFull.Add(Pat.Age.ToString("D10") + Pat.Dir, Pat);

				// LoadOptions has already run, so titles from CheckedItems stay checked; every
				// other title starts unchecked.
				if (!CheckLookup.ContainsKey(Pat.Title))
					CheckLookup[Pat.Title] = false;

				DirectoryInfo[] SerDirs = ReverseIfDescending(new DirectoryInfo(PatDir.FullName).GetDirectories("*"));

				foreach (DirectoryInfo SerDir in SerDirs)
				{
					// Series collects each folder name once, whichever patient has it first.
					if (!Series.ContainsKey(SerDir.Name))
						Series.Add(SerDir.Name, SerDir.Name);

					if (CheckFiles)
					{
						Pos = AppendName(HashData, Pos, SerDir.Name);

						FileInfo[] SerFiles = new DirectoryInfo(SerDir.FullName).GetFiles("*");
						foreach (FileInfo SerFile in SerFiles)
						{
							// Only .txt and .jpg files count, each as its name followed by three
							// size bytes.
							if ((SerFile.Extension.ToLower() == ".txt") || (SerFile.Extension.ToLower() == ".jpg"))
							{
								Pos = AppendName(HashData, Pos, SerFile.Name);
								Pos = AppendSize(HashData, Pos, SerFile.Length);
							}
						}
					}
				}
			}

			if (CheckFiles)
			{
				// Text files directly in the startup folder, which hold patient-level notes, are
				// hashed as well.
				FileInfo[] TextFiles = BaseDir.GetFiles("*.txt");
				foreach (FileInfo TextFile in TextFiles)
				{
					Pos = AppendName(HashData, Pos, TextFile.Name);
					Pos = AppendSize(HashData, Pos, TextFile.Length);
				}

				string Computed = HexString(md5.ComputeHash(HashData, 0, Pos), 16);
				if (Allowed != Computed)
					QuitNow = true;
			}

			Hashtable Ordered = new Hashtable();
			// At most 100 pieces are split off, the last keeping any remainder; empty pieces from
			// doubled or trailing commas are skipped.
			string[] Order = SeriesOrder.Split(new char[]{','}, 100);
			foreach (string SerName in Order)
			{
				if (SerName != "")
				{
					SeriesMenu.MenuItems.Add(new MenuItem(SerName, new EventHandler(SerMenuClick)));
					Ordered[SerName] = 1;
				}
			}
			// Remaining series follow in sorted order. A name in SeriesOrder that no folder has
			// still gets an item; the right-click handler disables it.
			foreach (string SerName in Series.Values)
			{
				if (!Ordered.ContainsKey(SerName))
					SeriesMenu.MenuItems.Add(new MenuItem(SerName, new EventHandler(SerMenuClick)));
			}

			// Fixed 8-character fields of the ini Hash: characters 32–39, 40–47 and 48–55.
			string StartHex = AllowedHash.Substring(32, 8);
			string EndHex = AllowedHash.Substring(40, 8);
			string SplashHash = AllowedHash.Substring(48, 8);

			// Each bound is the bitwise complement of its 32-bit hex field, compared with the
			// current ticks divided by 10^9; ticks count 100 ns, so one unit is 100 seconds.
			// Outside the window QuitNow is set.
			if (DateTime.Now.Ticks / 1000000000L < (int)(Convert.ToInt32(StartHex, 16) ^ 4294967295L))
				QuitNow = true;
			if (DateTime.Now.Ticks / 1000000000L > (int)(Convert.ToInt32(EndHex, 16) ^ 4294967295L))
				QuitNow = true;

			// Unless the field holds this fixed value, splash.jpg in the working directory must
			// exist and the first 4 bytes of its MD5, as 8 hex digits, must equal the field.
			if (SplashHash != "AD78BC9A")
			{
				FileInfo SplashFile = new FileInfo("splash.jpg");
				if (!SplashFile.Exists)
					QuitNow = true;
				else
				{
					FileStream s = SplashFile.OpenRead();
					byte[] SplashData = new byte[SplashFile.Length];
					s.Read(SplashData, 0, (int)SplashFile.Length);
					s.Close();

					if (SplashHash != HexString(md5.ComputeHash(SplashData), 4))
						QuitNow = true;
				}
			}

			// The exit waits until Load and the window's creation have finished.
			if (QuitNow)
			{
				this.BeginInvoke(new MethodInvoker(Application.Exit));
				return;
			}

			// UpdatePatientList ends in SetNewSets, so the cells are loaded before cell 0 takes
			// focus.
			UpdatePatientList();
			// Lets pending layout and paint messages run before focus moves to the first cell.
			Application.DoEvents();
			Pics[0].Focus();
			ResizeBoxes();
		}

		/// <summary>
		/// Uppercase hex of the first Count bytes, two digits each: bytes 0x0A, 0xFF with Count 2
		/// give "0AFF". Data must hold at least Count bytes.
		/// </summary>
		private static string HexString(byte[] Data, int Count)
		{
			char[] Out = new char[Count*2];
			for (int i=0; i<Count; i++)
			{
				string Treat = Data[i].ToString("X02");
				Out[i*2] = Treat[0];
				Out[i*2+1] = Treat[1];
			}
			return new string(Out);
		}

		/// <summary>
		/// Only the first two names are compared. If they are descending the whole array is
		/// reversed, so a fully descending listing becomes ascending; arrays of fewer than two come
		/// back as given.
		/// </summary>
		private static DirectoryInfo[] ReverseIfDescending(DirectoryInfo[] Dirs)
		{
			if ((Dirs.Length > 1) && (Dirs[0].Name.CompareTo(Dirs[1].Name) > 0))
			{
				DirectoryInfo[] Reversed = new DirectoryInfo[Dirs.Length];
				for (int i=0; i<Dirs.Length; i++)
					Reversed[i] = Dirs[Dirs.Length-i-1];
				return Reversed;
			}
			return Dirs;
		}

		/// <summary>
		/// Writes the low byte of each character, so a character above 255 keeps only its low 8
		/// bits; returns the position just after the name.
		/// </summary>
		private static int AppendName(byte[] Data, int Pos, string Name)
		{
			for (int i=0; i<Name.Length; i++)
				Data[Pos+i] = (byte)Name[i];
			return Pos + Name.Length;
		}

		/// <summary>
		/// Writes the low three bytes of Size, least significant first: 70000 (0x011170) becomes
		/// 0x70, 0x11, 0x01. Higher bytes are not written.
		/// </summary>
		private static int AppendSize(byte[] Data, int Pos, long Size)
		{
			Data[Pos] = (byte)(Size & 255L);
			Data[Pos+1] = (byte)((Size & 65280L) >> 8);
			Data[Pos+2] = (byte)((Size & 16711680L) >> 16);
			return Pos + 3;
		}

		private void HolderForm_Resize(object sender, System.EventArgs e)
		{
			ResizeBoxes();

		}

		/// <summary>
		/// Lays out the visible cells row by row, each fitted to the image its picture holds now.
		/// </summary>
		public void ResizeBoxes()
		{
			for (int i=0; i<NumY; i++)
			{
				for (int j=0; j<NumX; j++)
				{
					ResizeBox(j, i, Pics[i*NumX+j].Image);




				}
			}

		}

		/// <summary>
		/// Places the frame, picture and per-cell note of cell (x, y); cell 0 also carries the left
		/// and right arrows.
		/// </summary>
		private void ResizeBox(int x, int y, System.Drawing.Image im)
		{
			int TopOffset = PatientList.Height;
			int LowerOffset = 0;

			// Both sizes divide as integers before becoming floats: a client width of 824 over 3
			// columns gives 274.
			float Width = this.ClientRectangle.Width/NumX;
			float Height = (this.ClientRectangle.Height-TopOffset-LowerOffset)/NumY;

			int DestNum = y*NumX + x;

			PicsFake[DestNum].Visible = true;

			PicsFake[DestNum].Left = (int)(x*Width);
			PicsFake[DestNum].Top = (int)(TopOffset + y*Height);
			PicsFake[DestNum].Width = (int)(Width);
			PicsFake[DestNum].Height = (int)(Height);

			// The arrows sit at the bottom right of cell 0, each 1/25 of the cell wide and high,
			// the left arrow just left of the right one.
			if (DestNum == 0)
			{
				GoLeft.Height = GoRight.Height = (int)(Height/25);
				GoLeft.Width = GoRight.Width = (int)(Width/25);
				
				GoLeft.Top = GoRight.Top = (int)(TopOffset+Height)-GoLeft.Height-2;
				GoRight.Left = (int)(Width)-GoLeft.Width-2;
				GoLeft.Left = GoRight.Left-GoLeft.Width;

				GoLeft.Visible = GoRight.Visible = true;
			}

			// In whole-comments mode a big note covers the cell, so the picture is hidden rather
			// than left under it.
			if (WholeCommentsOnly && ToolTipAll[DestNum].Big)
				Pics[DestNum].Visible = false;
			else
				Pics[DestNum].Visible = true;

				// With no image the picture fills the cell minus a 2-pixel margin on each side.
				if (im == null)
				{
					Pics[DestNum].Left = (int)(x*Width)+2;
					Pics[DestNum].Top = (int)(TopOffset + y*Height)+2;
					Pics[DestNum].Width = (int)(Width)-4;
					Pics[DestNum].Height = (int)(Height)-4;
				}
				else
				{
					// OutAspect compares image shape with cell shape. A 512x256 image (2.0) in a
					// 274x240 cell (1.14) gives 1.75 > 1: width fills at 270, height is 274/2-4 =
					// 133, centred vertically. A narrower image fills the height and is centred
					// horizontally.
					float Aspect = (float)im.Width/(float)im.Height;
					float OutAspect = Aspect/(Width/Height);
					if (OutAspect > 1)
					{
						Pics[DestNum].Left = (int)(x*Width)+2;
						Pics[DestNum].Width = (int)(Width)-4;
						Pics[DestNum].Height = (int)(Width/Aspect)-4;
						Pics[DestNum].Top = (int)(TopOffset + ((float)y+0.5)*Height)-Pics[DestNum].Height/2 +2;
					}
					else
					{
						Pics[DestNum].Top = (int)(TopOffset + y*Height)+2;
						Pics[DestNum].Height = (int)(Height)-4;
						Pics[DestNum].Width = (int)(Height*Aspect)-4;
						Pics[DestNum].Left = (int)(((float)x+0.5)*Width)-Pics[DestNum].Width/2+2;
					}
				}



			// Notes are separate windows, so they are placed in screen coordinates from the
			// frame's corner.
			Point ThisPoint = this.PointToScreen(new Point(PicsFake[DestNum].Left, PicsFake[DestNum].Top));

			ToolTipAll[DestNum].Left = ThisPoint.X+2;
			ToolTipAll[DestNum].Width = PicsFake[DestNum].Width-4;
			// Cell 0's note is shortened by 1/25 of the cell height, the arrow height, so it stops
			// above the arrows.
			int Offs = (DestNum == 0) ? (this.ClientRectangle.Height - (PatientList.Top + PatientList.Height))/NumY/25:0; 
			// A normal note covers the lower third of the cell; a big one covers the whole cell.
			if (!ToolTipAll[DestNum].Big)
			{
				ToolTipAll[DestNum].Top = ThisPoint.Y + 2*PicsFake[DestNum].Height/3 + 2;
				ToolTipAll[DestNum].Height = PicsFake[DestNum].Height/3-3-Offs;
			}
			else
			{
				ToolTipAll[DestNum].Top = ThisPoint.Y + 2;
				ToolTipAll[DestNum].Height = PicsFake[DestNum].Height-3-Offs;
			}

			ToolTipAll[DestNum].UpdateFont();

			// Keeps the splash in front of the cells and notes while it is shown.
			if (InitSplash != null)
				if (InitSplash.Visible)
					InitSplash.BringToFront();

		}

		/// <summary>
		/// Refills the list for the current mode, rebuilds CurPatients and the checked-rank map,
		/// then reloads the cells.
		/// </summary>
		public void UpdatePatientList()
		{

			// The shared note belongs to a list entry that is about to change, so it is hidden
			// first.
			ToolTip.SetVisible(false);

			this.PatientList.Items.Clear();

			// Standard and checked-only modes both list Patients; checked-only only adds check
			// boxes.
			if (ListMode != ListModeEnum.FullList)
			{
				CurPatients = new stPatient[Patients.Count];
				// CheckHack keeps each Checked assignment below from reaching
				// PatientList_ItemCheck.
				CheckHack = true;
				int j = 0;
				foreach (stPatient  Pat in Patients.Values)
				{
					if (this.NamePrim)
						PatientList.Items.Add(Pat.Title1);
					else
						PatientList.Items.Add(Pat.Title2);

					CurPatients[j] = Pat;
					PatientList.Items[j].Checked = (bool)(CheckLookup[Pat.Title]);

					j++;
				}
				CheckHack = false;


				// Example: items 1 and 4 checked give TpPatList {0→1, 1→4}.
				j = 0;
				TpPatList.Clear();
				for (int i=0;i<this.PatientList.Items.Count; i++)
				{
					if (this.PatientList.Items[i].Checked)
					{
						TpPatList.Add(j, i);
						j++;
					}

				}
			}
			else
			{
				// The full list uses no check map; TpPatList is read only in checked-only mode.
				CurPatients = new stPatient[PatientsFull.Count];
				int j = 0;
				foreach (stPatient Pat in PatientsFull.Values)
				{
					if (this.NamePrim)
						this.PatientList.Items.Add(Pat.Title1);
					else
						this.PatientList.Items.Add(Pat.Title2);

					CurPatients[j] = Pat;
					j++;
				}
			}

			SetNewSets();
        }
		/// <summary>
		/// Returns the cached series for this patient and series folder, or loads slices 0001 to N,
		/// where N is the number of .jpg files. A slice is either NNNN.jpg or NNNN-X.jpg, with X a
		/// level letter. If both exist the plain file wins. A slice number with no file leaves a
		/// null image. Returns null, without caching, when the folder is missing or holds no .jpg.
		/// </summary>
		private stSeries LoadSeries(stPatient Pat, string SerName)
		{
			// The key is also the folder's path under the startup folder.
			string Key = Pat.Dir+"/"+SerName;
            if (ImLookup[Key] != null)
				return (stSeries)ImLookup[Key];

			string FullPath = Application.StartupPath + "/" + Key;
			DirectoryInfo ThisDir = new DirectoryInfo(FullPath);
			if (!ThisDir.Exists)
			{
				return null;
			}

			// Example: files 0001.jpg, 0002-A.jpg and 0004.jpg give a length of 3, so slice 3
			// stays null and 0004.jpg is never read.
			FileInfo[] Files = ThisDir.GetFiles("*.jpg");
			if (Files.Length == 0)
				return null;

			progressBar1.Value = 0;
			progressBar1.Maximum = Files.Length;

			progressBar1.Visible = true;

			stSeries ThisSeries = new stSeries();
			ThisSeries.SeriesName = SerName;
			ThisSeries.PatientName = Pat.Dir;
			ThisSeries.Patient = Pat;
			ThisSeries.Length = Files.Length;

			ThisSeries.Images = new System.Drawing.Image[ThisSeries.Length];
			ThisSeries.Regions = new int[ThisSeries.Length];
			ThisSeries.Tips = new string[ThisSeries.Length];
			ThisSeries.MaxRegion = 0;

			// Cached before the images load; the object is filled in place below.
			ImLookup[Key] = ThisSeries;

			// Note precedence: the patient note in the startup folder, named without the '!', then
			// the series note beside the series folder, then a per-slice note; each later one
			// replaces the earlier.
			string GlobCaption = "";
			string PatName = ThisSeries.PatientName;
			if (PatName[0] == '!')
				PatName = PatName.TrimStart(new char[]{'!'});
			FileInfo PatCommFile = new FileInfo(Application.StartupPath +"/"+PatName+".txt");
			if (PatCommFile.Exists)
			{
				StreamReader r = PatCommFile.OpenText();
				GlobCaption = r.ReadToEnd();
				r.Close();
			}

				
			FileInfo CommentFile = new FileInfo(Application.StartupPath + "/" + ThisSeries.PatientName + "/" + ThisSeries.SeriesName + ".txt");
  			if (CommentFile.Exists)
			{  
				StreamReader r = CommentFile.OpenText();
  				GlobCaption = r.ReadToEnd();
				r.Close();

			}

			// Slice numbers are 1-based and four-digit in file names, stored 0-based.
			for (int i=1; i<=ThisSeries.Length; i++)
			{
				FileInfo t = new FileInfo(FullPath+"/"+i.ToString("D4")+".jpg");
				if (t.Exists)
				{
					ThisSeries.Images[i-1] = System.Drawing.Image.FromFile(FullPath+"/"+i.ToString("D4")+".jpg");
					ThisSeries.Regions[i-1] = 0;
					ThisSeries.Tips[i-1] = GlobCaption;

					CommentFile = new FileInfo(FullPath+"/"+i.ToString("D4")+".txt");
  					if (CommentFile.Exists)
					{  
						StreamReader r = CommentFile.OpenText();
  						ThisSeries.Tips[i-1] = r.ReadToEnd();
						r.Close();

					}

				}
				else
				{
					// Letters are tried A to Z without stopping at a hit, so with 0002-A.jpg and
					// 0002-C.jpg the slice takes C (region 67), its image and note.
					for (char j='A'; j<='Z'; j++)
					{

						CommentFile = new FileInfo(FullPath+"/"+i.ToString("D4")+"-"+j+".jpg");

						if (CommentFile.Exists)
						{
							ThisSeries.MaxRegion = j;
							ThisSeries.Images[i-1] = System.Drawing.Image.FromFile(FullPath+"/"+i.ToString("D4")+"-"+j+".jpg");
							ThisSeries.Regions[i-1] = j;
							ThisSeries.Tips[i-1] = GlobCaption;

							CommentFile = new FileInfo(FullPath+"/"+i.ToString("D4")+"-"+j+".txt");
							if (CommentFile.Exists)
							{  
								StreamReader r = CommentFile.OpenText();
								ThisSeries.Tips[i-1] = r.ReadToEnd();
								r.Close();

							}

						}
					}
				}

				// One progress step per slice number, matching the Maximum of Files.Length set
				// above.
				progressBar1.Value +=1;
			}


			progressBar1.Visible = false;
            return ThisSeries;
		}




		/// <summary>
		/// Setup that needs the shown form runs on the first activation; every activation then
		/// restores focus and notes through Reactivated.
		/// </summary>
		private void HolderForm_Activated(object sender, System.EventArgs e)
		{
			if (!Init)
			{
				Init = true;

				// Reapplies the grid and the standard list, then reads the ini again so its
				// settings override these defaults.
				SetDisplayMode(NumX, NumY);
				SetListMode(ListModeEnum.LimitedList);

				HolderForm_Resize(null, null);
				LoadOptions();


				// Unless the 8 characters ending two before the end of HashCode equal the fixed
				// value, the last two hex digits XORed with 255 are passed to Splash.
				if (HashCode.Substring(HashCode.Length-10,8)!="AD78BC9A")
				{
					string Hex = HashCode.Substring(HashCode.Length-2,2);

					InitSplash  = new Splash(Convert.ToInt32(Hex,16)^255);
					InitSplash.Show();
				}
			}

            Reactivated();

		}



		private void HolderForm_Deactivate(object sender, System.EventArgs e)
		{

			Deactivated();

		}



		/// <summary>
		/// Opens the grid picker NumX*20-10 pixels left of and NumY*20-10 pixels above the pointer,
		/// 50 and 30 for a 3x2 grid. If that would put it above the screen, it moves to the top and
		/// the pointer moves down by the same amount, keeping its place on the picker.
		/// </summary>
		private void WindowMode_Click(object sender, System.EventArgs e)
		{

			PickWnd = new WndPicker(this);
			PickWnd.Visible = true;
			PickWnd.Left = System.Windows.Forms.Cursor.Position.X-(NumX*20)+10;
			PickWnd.Top = System.Windows.Forms.Cursor.Position.Y-(NumY*20)+10;
			if (PickWnd.Top < 0)
			{
				int offs = -PickWnd.Top;
				PickWnd.Top = 0;
				System.Windows.Forms.Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y+offs);
			}
		}

		public void SetDisplayMode(int NewX, int NewY)
		{
			WindowMode.Text = "&Window: "+NewX + "x" + NewY;
			NumX = NewX;
			NumY = NewY;

			// All 25 cells are hidden so cells outside a smaller grid disappear; SetComments then
			// shows and places the new grid through ResizeBoxes.
			for (int i=0; i<25; i++)
			{
				Pics[i].Visible = false;
				PicsFake[i].Visible = false;
			}

			// CommentMode alone only holds AllComments, so WholeComments is passed back explicitly
			// to keep that mode.
			SetComments(WholeCommentsOnly ? CommentModeEnum.WholeComments : this.CommentMode);
			ResizeBoxes();

			SetNewSets();
		}

		private void Exit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}



		/// <summary>
		/// Records where a drag starts and which cell the wheel should scroll.
		/// </summary>
		private void Pics_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			((PictureBox)sender).Focus();
			LastY = e.Y;
			LastPicBox = sender;
		}

		private void MajorRegionsSel_Click(object sender, System.EventArgs e)
		{
			MajorRegionsSel.Checked = !MajorRegionsSel.Checked;
			SetMajorRegions(MajorRegionsSel.Checked);
		}

		private void LinkSetsSel_Click(object sender, System.EventArgs e)
		{
			LinkSetsSel.Checked = !LinkSetsSel.Checked;
			LinkSets = LinkSetsSel.Checked;
		}

		private void SingleSeries_Click(object sender, System.EventArgs e)
		{
			SetPatMode(PatModeEnum.SingleSeries);
		}

		private void SinglePatient_Click(object sender, System.EventArgs e)
		{
			SetPatMode(PatModeEnum.SinglePatient);

		}

		private void SingleSet_Click(object sender, System.EventArgs e)
		{
			SetPatMode(PatModeEnum.SingleSet);
		}
		private void SetPatMode(PatModeEnum NewMode)
		{
			SingleSet.Checked = false;
			SinglePatient.Checked = false;
			SingleSeries.Checked = false;

			if (NewMode == PatModeEnum.SingleSet)
			{
				SingleSet.Checked = true;
				DisplayMode.Text = "Sheet Mode";
			}
			if (NewMode == PatModeEnum.SingleSeries)
			{
				SingleSeries.Checked = true;
				DisplayMode.Text = "Compare Mode";
			}
			if (NewMode == PatModeEnum.SinglePatient)
			{
				SinglePatient.Checked = true;
				DisplayMode.Text = "Case Mode";
			}

			// Case mode keeps cell 0's series and clears the rest; cells with no series name stay
			// empty until one is picked from their menu.
			if (PatModeEnum.SinglePatient == NewMode)
				for (int i=1; i<25; i++)
					CurSeries[i] = "";

			PatMode = NewMode;

			SetNewSets();

			// Redraws cell 0 and, with linked sets, the cells of the same plane.
			ScrollSet(0,0);

		}

		private void FullList_Click(object sender, System.EventArgs e)
		{
			SetListMode(ListModeEnum.FullList);
		}

		private void LimitedList_Click(object sender, System.EventArgs e)
		{
			SetListMode(ListModeEnum.LimitedList);
		}
		private void CheckedOnly_Click(object sender, System.EventArgs e)
		{
			SetListMode(ListModeEnum.CheckedOnly);
		}
		private void SetListMode(ListModeEnum NewMode)
		{

			FullList.Checked = false;
			LimitedList.Checked = false;
			CheckedOnly.Checked = false;

			if (NewMode == ListModeEnum.FullList)
			{
				FullList.Checked = true;
				PatientListSel.Text = "Expanded List";
				ClearChecked.Visible = false;
			}
			if (NewMode == ListModeEnum.LimitedList)
			{
				LimitedList.Checked = true;
				PatientListSel.Text = "Standard List";
				ClearChecked.Visible = false;
			}
			if (NewMode == ListModeEnum.CheckedOnly)
			{
				CheckedOnly.Checked = true;
				PatientListSel.Text = "Checked Only";
				ClearChecked.Visible = true;
			}

			ListMode = NewMode;

			// CheckHack guards the item-check handler while the check boxes are switched on or
			// off.
			CheckHack = true;
			PatientList.CheckBoxes = (NewMode == ListModeEnum.CheckedOnly);
			CheckHack = false;

			// Positions differ between lists, so the view restarts at the first patient.
			BasePatient = 0;

			UpdatePatientList();

		}

		private void HolderForm_Move(object sender, System.EventArgs e)
		{
			ResizeBoxes();
		}

		/// <summary>
		/// Moves cell Index by Delta slices, or by Delta levels in level mode, clamps the result,
		/// then copies the position to linked cells of the same plane and redraws each one visited.
		/// Delta 0 only re-clamps and redraws.
		/// </summary>
		public void ScrollSet(int Delta, int Index)
		{
			if ((WindowContents[Index] == null) || (DispOffset[Index] == -1))
			{
				Pics[Index].Image = null;
				ToolTipAll[Index].SetText("");
				if (ToolTip.Visible)
					if (Index == ToolTip.Index)
						ToolTip.SetText("");
				return;
			}
			else
			{
				if (DispOffset[Index] >= WindowContents[Index].Length)
					DispOffset[Index] = WindowContents[Index].Length-1;

				// In level mode a lettered slice steps to the next or previous letter. From an
				// unlettered slice a level is looked up in turn: the one the cell last showed, the
				// first lettered slice from here on, then the first lettered slice in the series.
				if (MajorRegions)
				{
					int MajorRegion = WindowContents[Index].Regions[DispOffset[Index]];
					if (MajorRegion == 0)
					{
						for (int i=0; i<WindowContents[Index].Length; i++)
						{
							if (WindowContents[Index].Regions[i] == LastRegion[Index])
							{
								MajorRegion = WindowContents[Index].Regions[i];
								i = WindowContents[Index].Length;
							}
						}
						if (MajorRegion == 0)
						{
							for (int i=DispOffset[Index]; i<WindowContents[Index].Length; i++)
							{
								if (WindowContents[Index].Regions[i] != 0)
								{
									MajorRegion = WindowContents[Index].Regions[i];
									i = WindowContents[Index].Length;
								}
							}
						}
						if (MajorRegion == 0)
						{
							for (int i=0; i<WindowContents[Index].Length; i++)
							{
								if (WindowContents[Index].Regions[i] != 0)
								{
									MajorRegion = WindowContents[Index].Regions[i];
									i = WindowContents[Index].Length;
								}
							}
						}

					}
					else
						MajorRegion += Delta;

					// No lettered slice at all: stepping falls back to slices.
					if (MajorRegion == 0)
					{
						DispOffset[Index] += Delta;
						if (DispOffset[Index] > WindowContents[Index].Length-1)
							DispOffset[Index] = WindowContents[Index].Length-1;
						// Sheet mode keeps room for the other cells. Length 20 with 6 cells holds
						// cell 2 between 2 and 16, so at the end cell 0 shows slice 14 and cell 5
						// slice 19.
						if (PatMode == PatModeEnum.SingleSet)
							if (DispOffset[Index] > (WindowContents[Index].Length - (this.NumX*this.NumY)+Index))
								DispOffset[Index] = WindowContents[Index].Length - (this.NumX*this.NumY)+Index;
						if (PatMode == PatModeEnum.SingleSet)
							if (DispOffset[Index] < Index)
								DispOffset[Index] = Index;
						if (DispOffset[Index] < 0)
							DispOffset[Index] = 0;

					}
					else
					{
						// Level codes are capped at AppMaxRegion and floored at 65, 'A'. In sheet
						// mode cell Index needs Index letters before it: with levels A–F (65–70)
						// and 6 cells, cell 2 is held at 67, C.
						if (MajorRegion > AppMaxRegion)
							MajorRegion = AppMaxRegion;
						if (PatMode == PatModeEnum.SingleSet)
						{
							if (MajorRegion > AppMaxRegion+1-(this.NumX*this.NumY)+Index)
								MajorRegion = AppMaxRegion+1-(this.NumX*this.NumY)+Index;
							if (MajorRegion < 65+Index)
								MajorRegion = 65+Index;
						}
						if (MajorRegion < 65)
							MajorRegion = 65;

						// The first slice with that letter is shown; if none has it the offset
						// becomes -1.
						DispOffset[Index] = -1;
						for (int i=0; i<WindowContents[Index].Length; i++)
						{
							if (WindowContents[Index].Regions[i] == MajorRegion)
							{
								DispOffset[Index] = i;
								i = WindowContents[Index].Length;
							}
						}
					}
				}
				else
				{
					DispOffset[Index] += Delta;
					if (DispOffset[Index] > WindowContents[Index].Length-1)
						DispOffset[Index] = WindowContents[Index].Length-1;
					if (PatMode == PatModeEnum.SingleSet)
						if (DispOffset[Index] > (WindowContents[Index].Length - (this.NumX*this.NumY)+Index))
							DispOffset[Index] = WindowContents[Index].Length - (this.NumX*this.NumY)+Index;
					if (PatMode == PatModeEnum.SingleSet)
						if (DispOffset[Index] < Index)
							DispOffset[Index] = Index;
					if (DispOffset[Index] < 0)
						DispOffset[Index] = 0;
				}
			}

			// A level that this series lacks blanks the cell, through the first branch above.
			if (DispOffset[Index] == -1)
			{
				ScrollSet(0, Index);
				return;
			}

			if (DispOffset[Index] >= WindowContents[Index].Length)
			{
				DispOffset[Index] = -1;
				return;
			}

			// With LinkSets every visible cell is visited, else only Index. Cells whose type
			// matches Index's (both Ax, Sag or Cor) take its position; the rest keep theirs but
			// are still redrawn.
			for (int i=0; i<NumX*NumY; i++)
			{
				if (WindowContents[Index] != null)
					if (LinkSets || i == Index)
					{
						// A blank cell restarts at slice 0 before it is synced or redrawn.
						if (DispOffset[i] < 0)
							DispOffset[i] = 0;

						if (WindowContents[i] != null)
						{
							if (WindowContents[i].Type != SerTypeEn.None)
							{
								if (WindowContents[i].Type == WindowContents[Index].Type)
								{
									if (this.MajorRegions)
									{
										// Each linked cell moves to the same level, shifted by its
										// distance from Index in sheet mode so the sheet shows
										// consecutive letters; a cell lacking that letter goes
										// blank.
										int MajorRegion = WindowContents[Index].Regions[DispOffset[Index]];
										if (MajorRegion == 0)
										{
											DispOffset[i] = DispOffset[Index];
											if (this.PatMode == PatModeEnum.SingleSet)
											{
												DispOffset[i] += i-Index;
												if (DispOffset[i] > WindowContents[i].Length-1)
													DispOffset[i] = -1;
											}
								
										}
										else
										{
											if (this.PatMode == PatModeEnum.SingleSet)
											{
												MajorRegion += i-Index;
											}
											DispOffset[i] = -1;

											for (int j=0; j<WindowContents[i].Length; j++)
											{
												if (WindowContents[i].Regions[j] == MajorRegion)
												{
													DispOffset[i] = j;
													j = WindowContents[i].Length;
												}
											}
										}
									}
									else
									{
										// Same slice index; in sheet mode shifted by i-Index, so
										// cell 0 at 14 puts cell 3 at 17, and past the end the
										// cell goes blank.
										DispOffset[i] = DispOffset[Index];
										if (this.PatMode == PatModeEnum.SingleSet)
										{
											DispOffset[i] += i-Index;
											if (DispOffset[i] > WindowContents[i].Length-1)
												DispOffset[i] = -1;
										}
									}
								}
							}
						}

			
						if ((WindowContents[i] == null)||(DispOffset[i] == -1))
						{
							Pics[i].Image = null;
							ToolTipAll[i].SetText("");

							if (ToolTip.Visible)
								if (i == ToolTip.Index)
									ToolTip.SetText("");
						}
						else
						{
							int TrueX = DispOffset[i];
							if (TrueX >= WindowContents[i].Length)
								TrueX = WindowContents[i].Length-1;

							// Remembered so a later change of series or patient can return to this
							// level.
							LastRegion[i] = WindowContents[i].Regions[TrueX];

							// All-comments mode fills every cell's note; one-comment mode
							// refreshes the shared note only when it belongs to this cell.
							if (CommentMode == CommentModeEnum.AllComments)
								ToolTipAll[i].SetText(WindowContents[i].Tips[TrueX]);
							else if (CommentMode == CommentModeEnum.OneComment)
								if (i == ToolTip.Index)
									ToolTip.SetText(WindowContents[i].Tips[TrueX]);
				
							if (Pics[i].Image != WindowContents[i].Images[TrueX])
								Pics[i].Image = WindowContents[i].Images[TrueX];
						}

						// Refits the picture to the new image's shape.
						ResizeBox(i%NumX, i/NumX, Pics[i].Image);
					}
			}
		}

		/// <summary>
		/// Each move with the left button held scrolls one step in the direction of vertical
		/// motion, whatever the distance; moving down steps forward.
		/// </summary>
		private void Pics_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				int DestNum = -1;
				for (int i=0; i<NumX*NumY; i++)
					if ((sender == Pics[i]) || (sender == PicsFake[i]))
						DestNum = i;

				if (e.Y-LastY > 0)
				{
					ScrollSet(1, DestNum);
				}
				if (e.Y-LastY < 0)
				{
					ScrollSet(-1, DestNum);
				}
				LastY = e.Y;
			}
		}

		/// <summary>
		/// Scrolls the cell last clicked, not the sender. A positive wheel Delta steps back one
		/// slice or level and a negative one forward; before any click nothing scrolls.
		/// </summary>
		private void Pics_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int DestNum = -1;
			for (int i=0; i<NumX*NumY; i++)
				if ((LastPicBox == Pics[i]) || (LastPicBox == PicsFake[i]))
					DestNum = i;

			if (DestNum > -1)
			{
                ScrollSet(-System.Math.Sign(e.Delta), DestNum);
			}


		}

		private void Pics_MouseLeave(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// In OneComment mode, moves the shared note over the entered cell and shows its current
		/// slice's note, or hides the note when that text is empty.
		/// </summary>
		private void Pics_MouseEnter(object sender, System.EventArgs e)
		{
			if (!Active)
				return;

			if (CommentMode != CommentModeEnum.OneComment)
				return;

			int DestNum = -1;
			for (int i=0; i<25; i++)
				if ((sender == Pics[i]) || (sender == PicsFake[i]))
				{
					DestNum = i;
					i = 25;
				}

			if (Pics[DestNum].Image == null)
				return;
			int TrueX = DispOffset[DestNum];
			if (TrueX >= WindowContents[DestNum].Length)
				TrueX = WindowContents[DestNum].Length-1;

			if (WindowContents[DestNum].Tips[TrueX].Length > 0)
			{
				this.ToolTip.SetVisible(true);

				((Control)sender).Focus();
				Point ThisPoint = this.PointToScreen(new Point(PicsFake[DestNum].Left, PicsFake[DestNum].Top));

				ToolTip.Left = ThisPoint.X+2;
				ToolTip.Width = PicsFake[DestNum].Width-4;
				// Same placement as ResizeBox uses for per-cell notes, including the shorter note
				// in cell 0.
				int Offs = (DestNum == 0) ? (this.ClientRectangle.Height - (PatientList.Top + PatientList.Height))/NumY/25:0; 
				if (!ToolTip.Big)
				{
					ToolTip.Top = ThisPoint.Y + 2*PicsFake[DestNum].Height/3 + 2;
					ToolTip.Height = PicsFake[DestNum].Height/3-3-Offs;
				}
				else
				{
					ToolTip.Top = ThisPoint.Y + 2;
					ToolTip.Height = PicsFake[DestNum].Height-3-Offs;
				}

				ToolTip.SetText(WindowContents[DestNum].Tips[TrueX]);
				ToolTip.Index = DestNum;
	
				ToolTip.UpdateFont();
				ResizeBox(DestNum%NumX, DestNum/NumX, Pics[DestNum].Image);
			}
			else
			{
				this.ToolTip.SetVisible(false);
			}

		}
		public void Pics_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Frames map to their picture so SerMenuClick, which compares LastPicBox against Pics,
			// finds the cell. It is set before the series menu opens, as the chosen item's Click
			// may run inside Show.
			LastPicBox = sender;
			for (int k=0; k<NumX*NumY; k++)
				if (sender == PicsFake[k])
					LastPicBox = Pics[k];

			// Right-click opens the series menu for the cell whose picture, frame or note was
			// clicked.
			if (e.Button == MouseButtons.Right)
			{
				int Index = -1;
				for (int i=0; i<NumX*NumY; i++)
				{
					if ((sender == Pics[i]) || (sender == PicsFake[i]) || (sender == ToolTipAll[i]))
						Index = i;
					else if (sender == ToolTip)
						Index = ToolTip.Index;

					if (Index != -1)
						break;
				}

				if (CurSeries[Index] == null)
					return;
				if (GetPatient(Index) == null)
					return;

				// Items are enabled only for series folders this cell's patient has.
				foreach (MenuItem Item in SeriesMenu.MenuItems)
				{
					DirectoryInfo ThisDir = new DirectoryInfo(Application.StartupPath + "/" + GetPatient(Index).Dir + "/" + Item.Text);
					Item.Enabled = ThisDir.Exists;
				}
			
				SeriesMenu.Show((Control)sender, new Point(e.X,e.Y));


			}
		}

		/// <summary>
		/// SetComments does the work; this keeps the menu's radio marks and caption in step.
		/// </summary>
		private void SetCommentMode(CommentModeEnum CommentMode)
		{
			SetComments(CommentMode);

			NoComments.Checked = false;
			SingleComments.Checked = false;
			MultiComments.Checked = false;
			WholeComments.Checked = false;
			if (CommentMode == CommentModeEnum.NoComments)
			{
				NoComments.Checked = true;
				CommentModeItem.Text = "No Comments";
			}
			if (CommentMode == CommentModeEnum.OneComment)
			{
				SingleComments.Checked = true;
				CommentModeItem.Text = "One Comment";

			}
			if (CommentMode == CommentModeEnum.AllComments)
			{
				MultiComments.Checked = true;
				CommentModeItem.Text = "All Comments";

			}

			if (CommentMode == CommentModeEnum.WholeComments)
			{
				WholeComments.Checked = true;
				CommentModeItem.Text = "Whole Comments";

			}
		}

		private void MultiComments_Click(object sender, System.EventArgs e)
		{
			SetCommentMode(CommentModeEnum.AllComments);
		}

		private void SingleComments_Click(object sender, System.EventArgs e)
		{
			SetCommentMode(CommentModeEnum.OneComment);
		}

		private void NoComments_Click(object sender, System.EventArgs e)
		{
			SetCommentMode(CommentModeEnum.NoComments);	
		}



		private void WholeComments_Click(object sender, System.EventArgs e)
		{
			SetCommentMode(CommentModeEnum.WholeComments);	
	
		}

		/// <summary>
		/// Keys are copied first, because assigning into a Hashtable while enumerating its keys
		/// ends the enumeration with an exception.
		/// </summary>
		private void ClearChecked_Click(object sender, System.EventArgs e)
		{
			string[] Keys = new string[this.CheckLookup.Keys.Count];
			int j = 0;
			foreach(Object i in this.CheckLookup.Keys)
				Keys[j++] = (string)i;

			for (j=0; j<Keys.Length; j++)
				CheckLookup[Keys[j]] = false;

			// The cleared flags are saved; the rebuilt list then has no checked items and an empty
			// checked-rank map.
			SaveOptions();

			UpdatePatientList();

			if (CommentMode == CommentModeEnum.OneComment)
				ToolTip.SetVisible(false);
			

		}

		/// <summary>
		/// Switches between primary and alternate titles for the list and the cell captions.
		/// </summary>
		private void AltNamesSel_Click(object sender, System.EventArgs e)
		{
			AltNamesSel.Checked = !AltNamesSel.Checked;
			NamePrim = !NamePrim;

			UpdatePatientList();
			RedrawAll();
		}

		/// <summary>
		/// Compare mode gives each cell its own patient, BasePatient+BoxNum; case and sheet modes
		/// give every cell BasePatient. Past the end of the list the result is null and the cell
		/// stays empty.
		/// </summary>
		private stPatient GetPatient(int BoxNum)
		{
			if( PatMode == PatModeEnum.SingleSeries)
				return GetPatientIndex(BasePatient+BoxNum);
			return GetPatientIndex(BasePatient);
		}

		private stPatient GetPatientIndex(int Index)
		{
			if (ListMode == ListModeEnum.FullList)
			{
				if (Index >= PatientsFull.Count)
					return null;
				return (stPatient)PatientsFull.GetValueList()[Index];
			}
			if (ListMode == ListModeEnum.LimitedList)
			{
				if (Index >= Patients.Count)
					return null;
				return (stPatient)Patients.GetValueList()[Index];
			}

			// Example: with TpPatList {0→1, 1→4}, index 1 returns Patients entry 4.
			if ((Index >= TpPatList.Count) || (Index < 0))
				return null;
			return (stPatient)Patients.GetValueList()[(int)TpPatList.GetValueList()[Index]];
		}

		private void RevertForm_Click(object sender, System.EventArgs e)
		{
			// Taken before LoadOptions, which may change the list mode and so what each position
			// means.
			stPatient WasThis = GetPatientIndex(this.BasePatient);
				
			// Level mode off and linked scrolling on, unless the ini sets them otherwise.
			this.MajorRegionsSel.Checked = false;
			this.SetMajorRegions(MajorRegionsSel.Checked);
			this.LinkSetsSel.Checked = true;
			this.LinkSets = LinkSetsSel.Checked;

			LoadOptions();


			for (int i=0; i<this.CurPatients.Length; i++)
			{
				// Compares references: the same patient object is reselected if it is still
				// listed, else the first patient. Positions count as BasePatient does, so in
				// checked-only mode only checked items.
				if (this.GetPatientIndex(i) == WasThis)
				{
					this.SelectPatient(i);
					return;
				}
			}
		
			this.SelectPatient(0);

		}

		private void PatientList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (PatientList.SelectedIndices.Count == 0)
				return;

			// The list position is turned into a checked rank; selecting an unchecked item leaves
			// BasePatient as it was.
			if (ListMode == ListModeEnum.CheckedOnly)
			{
				for (int i=0; i<TpPatList.Count; i++)
				{
					if ((int)TpPatList[i] == PatientList.SelectedIndices[0])
						BasePatient = i;
				}
				
			}
			else
				BasePatient = PatientList.SelectedIndices[0];

			SelectPatient(BasePatient);
		}

		public void SelectPatient(int NewPatient)
		{
			BasePatient = NewPatient;
			SetNewSets();

			// Lets the reload paint before focus returns to cell 0 for the wheel.
			Application.DoEvents();
			Pics[0].Focus();

		}


		public void RedrawAll()
		{
			// Each repaint runs Pics_Paint, which redraws the caption with the current title
			// choice.
			for (int i=0;i<NumX*NumY; i++)
				Pics[i].Refresh();
		}

		/// <summary>
		/// Reloads every visible cell from the patient and series it should show now, highlights
		/// the shown patients in the list, redraws through ScrollSet, then in level mode puts cells
		/// back on their remembered level.
		/// </summary>
		private void SetNewSets()
		{
			for (int i=0; i<this.PatientList.Items.Count; i++)
				PatientList.Items[i].BackColor = System.Drawing.Color.White;
			

			for (int i=0; i<NumX*NumY; i++)
			{
				// Outside case mode every cell uses cell 0's series.
				if (this.PatMode != PatModeEnum.SinglePatient)
					this.CurSeries[i] = this.CurSeries[0];
				stPatient Patient = GetPatient(i);
				this.WindowContents[i] = null;

				// A cell with no patient or no series name stays null and the ScrollSet below
				// blanks it.
				if ((Patient != null)
					&&
					(CurSeries[i] != ""))
				{
					this.WindowContents[i] = LoadSeries(Patient, CurSeries[i]);
					// A missing or empty folder also blanks the cell; continue skips the final
					// ScrollSet, as this call already did it.
					if (WindowContents[i] == null)
					{
						this.ScrollSet(0, i);
						continue;
					}

					
					// Recomputed over all 25 slots after each load, so the cap covers every cell
					// loaded so far.
					this.AppMaxRegion = 0;
					for (int j=0; j<25; j++)
						if ((WindowContents[j] != null) && (WindowContents[j].MaxRegion > AppMaxRegion))
							AppMaxRegion = WindowContents[j].MaxRegion;

					// Type comes from the series name with later checks winning: "Cor ax" is Ax by
					// the lowercase test, then Cor by the capitalised one. A name with none of
					// these stays None and is not synced with other cells.
					this.WindowContents[i].Type = SerTypeEn.None;
					if (this.CurSeries[i].IndexOf("ax") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Ax;
					if (this.CurSeries[i].IndexOf("sag") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Sag;
					if (this.CurSeries[i].IndexOf("cor") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Cor;
					if (this.CurSeries[i].IndexOf("Ax") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Ax;
					if (this.CurSeries[i].IndexOf("Sag") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Sag;
					if (this.CurSeries[i].IndexOf("Cor") >= 0)
						this.WindowContents[i].Type = SerTypeEn.Cor;

					// Fits the cell to the first slice's shape before ScrollSet chooses the slice.
					this.ResizeBox(i%this.NumX, i/this.NumX, this.WindowContents[i].Images[0]);

					// Every list item whose patient matches is highlighted, so several cells light
					// up several items.
					for (int j=0; j<PatientList.Items.Count; j++)
						if (CurPatients[j].Eq(Patient))
							PatientList.Items[j].BackColor = System.Drawing.Color.LightBlue;

				}


				
				this.ScrollSet(0,i);
			}


			//Range scanning
			int[] TempPlace = new int[NumX*NumY];
			// Level mode: a cell that is blank, past its end, or off the level recorded in
			// LastRegion jumps to the first slice with that level, if it has one.
			for (int i=0; i<NumX*NumY; i++)
				TempPlace[i] = LastRegion[i];
			if (this.MajorRegions)
			{

				for (int i=0; i<NumX*NumY; i++)
				{
					if (WindowContents[i] != null)
					{
						if ((DispOffset[i] == -1)||(DispOffset[i] >= WindowContents[i].Length)||(WindowContents[i].Regions[DispOffset[i]] != TempPlace[i]))
						{
							for (int j=0; j<WindowContents[i].Length; j++)
								if (WindowContents[i].Regions[j] == TempPlace[i])
								{
									DispOffset[i] = j;
									ScrollSet(0, i);
									j = WindowContents[i].Length;
								}
						}
					}
								
				}
			}

		}

		public void SerMenuClick(object sender, System.EventArgs e)
		{
			int DestNum = -1;
			for (int i=0; i<NumX*NumY; i++)
			{
				if ((LastPicBox == Pics[i])
					|| (LastPicBox == ToolTipAll[i]))
					DestNum = i;
				if (LastPicBox == ToolTip)
					DestNum = ToolTip.Index;
				if (DestNum > -1)
					break;

			}



			// Compare and sheet modes give all 25 cells the chosen series; case mode changes only
			// the clicked cell.
			if ((this.PatMode == PatModeEnum.SingleSeries))
			{
				for (int i=0; i<25; i++)
					this.CurSeries[i] = ((MenuItem)sender).Text;	
			}
			else
				if (this.PatMode == PatModeEnum.SinglePatient)
			{
				CurSeries[DestNum] = ((MenuItem)sender).Text;
			}
			else if (this.PatMode == PatModeEnum.SingleSet)
			{
				for (int i=0; i<25; i++)
					this.CurSeries[i] = ((MenuItem)sender).Text;	
			}
			
			
			this.Focus();
			this.SetNewSets();

			ScrollSet(0, 0);



		}

		/// <summary>
		/// Runs before the check state changes, so the item being toggled is read from e.NewValue
		/// and every other item from its Checked flag.
		/// </summary>
		private void PatientList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			
			if (ListMode != ListModeEnum.CheckedOnly || CheckHack)
				return;

			int j = 0;
			TpPatList.Clear();
			for (int i=0; i<this.PatientList.Items.Count; i++)
			{
				if ((e != null) && (i == e.Index))
				{
					// Indexing Patients by list position holds because the checked-only list shows
					// Patients in order.
					CheckLookup[((stPatient)(Patients.GetValueList()[i])).Title] = (e.NewValue == CheckState.Checked);
					if (e.NewValue == CheckState.Checked)
					{
						// The newly checked item takes rank j; at or before the base, the base
						// moves up one so the same patient stays first on screen. Base 1 and a new
						// check at rank 0 give base 2.
						if (j <= BasePatient)
							BasePatient += 1;

						TpPatList.Add(j, i);
						j++;
					}
					else
					{
						// Unchecking an item at or before the base moves it down one.
						if (j <= BasePatient)
						BasePatient -= 1;
					}
				}
				else
				{
					if (this.PatientList.Items[i].Checked)
					{
						TpPatList.Add(j, i);
						j++;
					}
				}
			}
			// The base is brought back within the checked items after the shifts above.
			if (BasePatient == -1)
				BasePatient = 0;
			if (BasePatient >= j)
				BasePatient = j-1;

			// Reloads the cells and saves the new checks to the ini.
			SetNewSets();
			SaveOptions();
		}

		public void GoLeft_Click(object sender, System.EventArgs e)
		{
			if (BasePatient == 0)
				return;

			BasePatient-=1;
			this.SetNewSets();
			Application.DoEvents();
			Pics[0].Focus();
		}

		/// <summary>
		/// In compare mode the grid must stay full: 10 patients on a 3x2 grid give 5, so the base
		/// stops at 4, showing patients 4 to 9.
		/// </summary>
		public void GoRight_Click(object sender, System.EventArgs e)
		{
			int ItemCount;
			if (ListMode == ListModeEnum.CheckedOnly)
				ItemCount = this.PatientList.CheckedIndices.Count;
			else
				ItemCount = this.PatientList.Items.Count;

			if (PatMode == PatModeEnum.SingleSeries)
				ItemCount -= this.NumX*this.NumY-1;

			if (BasePatient >= ItemCount-1)
				return;

			BasePatient+=1;
			this.SetNewSets();
			Application.DoEvents();
			Pics[0].Focus();
		}

		/// <summary>
		/// Draws the caption over the picture: title and series, then slice number/total, plus ", "
		/// and the level letter when the slice is lettered, such as "T - ax", "3/20, B".
		/// </summary>
		private void Pics_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			int DestNum = -1;
			for (int i=0; i<25; i++)
				if (sender == Pics[i])
				{
					DestNum = i;
					i = 25;
				}

			if (Pics[DestNum] == null)
				return;
			if (WindowContents[DestNum] == null)
				return;
			int TrueX = DispOffset[DestNum];
			if (TrueX >= WindowContents[DestNum].Length)
				TrueX = WindowContents[DestNum].Length-1;

			if (TrueX == -1)
				return;


			if (WindowContents[DestNum].Images[TrueX] == null)
				return;

			Graphics g = e.Graphics;

			int TopOffset = PatientList.Top + PatientList.Height;
			int LowerOffset = 0;

			float Width = this.ClientRectangle.Width/NumX;
			float Height = (this.ClientRectangle.Height-TopOffset-LowerOffset)/NumY;

			float ImageAspect = (float)Pics[DestNum].Image.Width / (float)Pics[DestNum].Image.Height;
			float Aspect = ImageAspect/(Width/Height);

			System.Drawing.Font font;
			// The font grows with the side the image fills: a cell 240 high with a narrow image
			// gives 5+240/40 = 11 points.
			if (Aspect < 1)
				font = new System.Drawing.Font("Arial", 5+Height/40);
			else
				font = new System.Drawing.Font("Arial", 5+Width/40);

			if (WindowContents[DestNum].Regions[TrueX] == 0)
			{
				if (NamePrim)
					g.DrawString(WindowContents[DestNum].Patient.Title1 + " - " + CurSeries[DestNum] + "\n" + (TrueX+1) + "/" + WindowContents[DestNum].Length, font, TextBrush, 0, 0);
				else
					g.DrawString(WindowContents[DestNum].Patient.Title2 + " - " + CurSeries[DestNum] + "\n" + (TrueX+1) + "/" + WindowContents[DestNum].Length, font, TextBrush, 0, 0);
			}
			else
			{
				if (NamePrim)
					g.DrawString(WindowContents[DestNum].Patient.Title1 + " - " + CurSeries[DestNum] + "\n" + (TrueX+1) + "/" + WindowContents[DestNum].Length+ ", " + (char)(WindowContents[DestNum].Regions[TrueX]), font, TextBrush, 0, 0);
				else
					g.DrawString(WindowContents[DestNum].Patient.Title2 + " - " + CurSeries[DestNum] + "\n" + (TrueX+1) + "/" + WindowContents[DestNum].Length+ ", " + (char)(WindowContents[DestNum].Regions[TrueX]), font, TextBrush, 0, 0);
			}
			// A new font is made for each paint and disposed here.
			font.Dispose();
		}

		/// <summary>
		/// Reads key=value lines from the .ini beside the executable and acts on each as it is
		/// read, so later lines see earlier ones: StartSeries fills cells by the compare mode and
		/// grid set above it. With no file nothing changes.
		/// </summary>
		private void LoadOptions()
		{
			FileInfo OptionsFile = new FileInfo(Application.ExecutablePath.Replace(".exe", ".ini"));
			if (!OptionsFile.Exists)
				return;

			StreamReader r = OptionsFile.OpenText();
			string Line;
			while ((Line = r.ReadLine()) != null)
			{
				string [] Exp = Line.Split(new char[]{'='});

				// AltList=1 switches to alternate titles; other values leave the current choice.
				if ((Exp[0] == "AltList") && (Exp[1] == "1"))
				{
					AltNamesSel.Checked = true;
					NamePrim = false;
					UpdatePatientList();
					RedrawAll();
				}

				if (Exp[0] == "Title")
				{
					this.Text = Exp[1];
				}

				// Hash also fills AllowedHash further down; both hold the same text.
				if (Exp[0] == "Hash")
				{
					HashCode = Exp[1];
				}

				if ((Exp[0] == "StartMode") && (Exp[1] == "Maximize"))
				{
					this.WindowState = FormWindowState.Maximized;
				}

				if (Exp[0] == "DisplayMode")
				{
					// DisplayMode=4x3 gives 4 columns and 3 rows.
					string[] DisplayOpt = Exp[1].Split(new char[]{'x'});

					SetDisplayMode(int.Parse(DisplayOpt[0]), int.Parse(DisplayOpt[1]));


				}

				if (Exp[0] == "ListMode")
				{
					if ((Exp[1]== "Full")||(Exp[1]=="Expanded"))
						SetListMode(ListModeEnum.FullList);
					if ((Exp[1]== "Limited")||(Exp[1]=="Standard"))
						SetListMode(ListModeEnum.LimitedList);
					if (Exp[1] == "Checked")
						SetListMode(ListModeEnum.CheckedOnly);
				}

				if (Exp[0] == "CommentMode")
				{
					if ((Exp[1] == "None"))
						SetCommentMode(CommentModeEnum.NoComments);
					if ((Exp[1] == "Single"))
						SetCommentMode(CommentModeEnum.OneComment);
					if ((Exp[1] == "All"))
						SetCommentMode(CommentModeEnum.AllComments);
					if ((Exp[1] == "Whole"))
						SetCommentMode(CommentModeEnum.WholeComments);
				}

				if (Exp[0] == "SeriesMode")
				{
					if ((Exp[1] == "SingleSeries")||(Exp[1]=="CompareMode"))
						SetPatMode(PatModeEnum.SingleSeries);
					
					if ((Exp[1] == "SinglePatient")||(Exp[1]=="CaseMode"))
						SetPatMode(PatModeEnum.SinglePatient);
					
					if ((Exp[1] == "SingleSet")||(Exp[1]=="SheetMode"))
						SetPatMode(PatModeEnum.SingleSet);
				}

				if (Exp[0] == "StartSeries")
				{
					string[] Starts = Exp[1].Split(new char[]{','});

					if (PatMode == PatModeEnum.SinglePatient)
					{
						// Case mode takes one series per cell, up to the cell count; other modes
						// use the first name for every cell.
						for (int i=0; i<((Starts.Length>(NumX*NumY))?(NumX*NumY):(Starts.Length)); i++)
						{
							CurSeries[i] = Starts[i];
						}
					}
					else
					{
						for (int i=0; i<(NumX*NumY); i++)
							CurSeries[i] = Starts[0];
					}
				}

				if (Exp[0] == "Hash")
				{
					this.AllowedHash = Exp[1];

				}

							
				if (Exp[0] == "Exception1")
				{
					this.Exception1List = Exp[1].Split(new char[]{','});

				}
				if (Exp[0] == "Exception2")
				{
					this.Exception2 = Exp[1];

				}

				if (Exp[0] == "LinkSets")
				{
					this.LinkSets = (Exp[1] == "1");
					this.LinkSetsSel.Checked = this.LinkSets;
				}


				// Only adds checks; titles not listed keep their current flag.
				if (Exp[0] == "CheckedItems")
				{
					string[] ChItems = Exp[1].Split(new char[]{'|'});
					foreach (string CheckedTitle in ChItems)
						if (CheckedTitle != "")
							this.CheckLookup[CheckedTitle] = true;
							
				}

				if (Exp[0] == "SeriesOrder")
				{
					this.SeriesOrder = Exp[1];
				}


			}
			r.Close();



		}

		private void Pics_LostFocus(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Focus on a cell marks the form active and shows that cell's single note.
		/// </summary>
		private void Pics_GotFocus(object sender, System.EventArgs e)
		{
			Active = true;
			Pics_MouseEnter(sender, e);
		}

		/// <summary>
		/// Called on each activation: refocuses cell 0 and, in all-comments mode, shows every
		/// per-cell note again.
		/// </summary>
		public void Reactivated()
		{
			Active = true;

			this.Pics[0].Focus();
			this.Pics_MouseEnter(this.Pics[0], null);

			if (CommentMode == CommentModeEnum.AllComments)
			{
				for (int i=0; i<NumX*NumY; i++)
				{
					ToolTipAll[i].SetVisible(true);
				}
				this.Focus();
				this.Pics[0].Focus();
                if (InitSplash != null)
                    if (InitSplash.Visible)
                    InitSplash.BringToFront();
			}

		}

		/// <summary>
		/// If any per-cell note reports itself Active the notes stay up, so moving into a note does
		/// not hide them; otherwise every note hides.
		/// </summary>
		public void Deactivated()
		{
			Active = false;



			for (int i=0; i<25; i++)
				if (ToolTipAll[i].Active)
					return; 
			ToolTip.SetVisible(false);
			for (int i=0; i<25; i++)
				ToolTipAll[i].SetVisible(false);

		}

		private void Form_GotFocus(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Applies a comment mode: hides every note, then in all-comments mode fills and places one
		/// per visible cell in its lower third.
		/// </summary>
		public void SetComments(CommentModeEnum NewCommentMode)
		{
			CommentMode = NewCommentMode;
			WholeCommentsOnly = false;

			if (CommentMode == CommentModeEnum.WholeComments)
			{
				CommentMode = CommentModeEnum.AllComments;
				WholeCommentsOnly = true;
			}
			ToolTip.SetVisible(false);
			for (int i=0; i<25; i++)
				ToolTipAll[i].SetVisible(false);

			for (int i=0; i<25; i++)
				ToolTipAll[i].WholeOnly = WholeCommentsOnly;


			if (CommentMode == CommentModeEnum.AllComments)
			{
				for (int i=0; i<NumX*NumY; i++)
				{
					if (WindowContents[i] == null)
					{
						ToolTipAll[i].SetText("");
					}
					else
					{
						int TrueX = DispOffset[i];
						if (TrueX >= WindowContents[i].Length)
							TrueX = WindowContents[i].Length-1;
						if (TrueX == -1)
							ToolTipAll[i].SetText("");
						else	
							ToolTipAll[i].SetText(WindowContents[i].Tips[TrueX]);
					}

					Point ThisPoint = this.PointToScreen(new Point(PicsFake[i].Left, PicsFake[i].Top));
				
					ToolTipAll[i].Left = ThisPoint.X+2;
					ToolTipAll[i].Top = ThisPoint.Y + 2*PicsFake[i].Height/3 + 2;
					ToolTipAll[i].Width = PicsFake[i].Width-4;
					ToolTipAll[i].Height = PicsFake[i].Height/3-3;
					if (i == 0)
						ToolTipAll[i].Height -= (this.ClientRectangle.Height - (PatientList.Top + PatientList.Height))/NumY/25;

					ToolTipAll[i].SetVisible(true);
				}


			}
			// Every mode places the cells again, so an image hidden under a whole note returns.
			this.ResizeBoxes();
			if (InitSplash != null)
				if (InitSplash.Visible)
				InitSplash.BringToFront();
			this.Focus();
			this.Pics[0].Focus();
		}

		/// <summary>
		/// Rewrites the ini, copying the listed keys from the file as they stand. Only the checked
		/// titles come from live state. DisplayMode and LinkSets are written only when the file has
		/// them, as an empty value does not read back as their default.
		/// </summary>
		private void SaveOptions()
		{
			FileInfo OptionsFile = new FileInfo(Application.ExecutablePath.Replace(".exe", ".ini"));
            string SHash = "";
			string STitle = "";
			string SCommentMode="";
			string SAltList="";
			string Exception1="";
			string Exception2="";
			string ListMode="";
			string SeriesMode="";
			string StartSeries="";
			string DispMode="";
			string StartMode="";
			string SeriesOrder="";
			string SLinkSets="";
			// Only the listed keys are read back; others in the file are dropped on rewrite.
			if (OptionsFile.Exists)
			{
				StreamReader r = OptionsFile.OpenText();
				string Line;
				while ((Line = r.ReadLine()) != null)
				{
					string [] Exp = Line.Split(new char[]{'='});
					if (Exp[0] == "Hash")
						SHash = Exp[1];

					if (Exp[0] == "Title")
						STitle = Exp[1];

					if (Exp[0] == "ListMode")
						ListMode = Exp[1];
				
					if (Exp[0] == "AltList")
						SAltList = Exp[1];

					if (Exp[0] == "SeriesMode")
						SeriesMode = Exp[1];

					if (Exp[0] == "StartSeries")
						StartSeries = Exp[1];

					if (Exp[0] == "CommentMode")
						SCommentMode = Exp[1];

					if (Exp[0] == "DisplayMode")
						DispMode = Exp[1];

					if (Exp[0] == "StartMode")
						StartMode = Exp[1];

					if (Exp[0] == "SeriesOrder")
						SeriesOrder = Exp[1];

					if (Exp[0] == "Exception1")
						Exception1 = Exp[1];

					if (Exp[0] == "Exception2")
						Exception2 = Exp[1];

					if (Exp[0] == "LinkSets")
						SLinkSets = Exp[1];




				}
				r.Close();				
			}

			// Checked titles become "A|B|" for titles A and B; LoadOptions skips the empty piece
			// after the last bar.
			string ChItems = "";
            foreach (string Key in CheckLookup.Keys)
				if ((bool)CheckLookup[Key])
					ChItems = ChItems + Key +"|";




            
			// CreateText replaces the file's contents.
			StreamWriter w = OptionsFile.CreateText();
			w.WriteLine("Title="+STitle);

			if (DispMode != "")
				w.WriteLine("DisplayMode="+DispMode);
			// The other keys are written even when empty, as an empty value matches none of
			// LoadOptions' cases.
			w.WriteLine("StartMode="+StartMode);
            
			w.WriteLine("ListMode="+ListMode);
			w.WriteLine("SeriesMode="+SeriesMode);
			w.WriteLine("StartSeries="+StartSeries);
			w.WriteLine("CommentMode="+SCommentMode);
			w.WriteLine("Hash="+SHash);

			w.WriteLine("CheckedItems="+ChItems);
			w.WriteLine("SeriesOrder="+SeriesOrder);
			w.WriteLine("AltList="+SAltList);
			if (SLinkSets != "")
				w.WriteLine("LinkSets="+SLinkSets);

			w.WriteLine("Exception1="+Exception1);
			w.WriteLine("Exception2="+Exception2);



			w.Close();

		}

		public void SetMajorRegions(bool Newreg)
		{
			MajorRegions = Newreg;

			// Every cell's remembered level becomes 65, 'A', so the next layout puts each cell on
			// its first A slice where one exists.
			for (int i=0; i<25; i++)
				LastRegion[i] = 65;


			SetNewSets();

			ScrollSet(0,0);
		}



	}
}
