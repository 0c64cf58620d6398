/*
 * A window that hosts a render panel and menus and hands every user action to one MeshLoader,
 * which does the loading, saving, texture work and drawing. Main builds the form before running
 * it, so a file named on the command line is loaded in the constructor; if that load fails the
 * form closes itself and Main skips it. Each dialog handler sets the loader's pauseRendering
 * before its dialog, clears it afterwards, then refocuses and repaints the panel. Menu check marks
 * mirror the loader's view switches. Below the form are two focus-holding controls and small mesh
 * types: a vector, a vertex, a material list that merges equal materials, and a BSP tree with a
 * linked stack.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace BRITEREX
{
	public class ModelEx : System.Windows.Forms.Form
    {
		private RenderPanel renderWindow;
		private System.Windows.Forms.MenuStrip mainMenu;
		private System.Windows.Forms.ToolStripMenuItem fileMenu;
		private System.Windows.Forms.ToolStripMenuItem fileOpen;
		private System.Windows.Forms.ToolStripMenuItem fileSaveAs;
		private System.Windows.Forms.ToolStripMenuItem fileExit;
		private System.Windows.Forms.ComboBox texturesList;
		private TabOnlyButton loadTexture;
		private System.Windows.Forms.ToolStripMenuItem viewMenu;
		private System.Windows.Forms.ToolStripMenuItem viewResetPosition;
        private System.Windows.Forms.ToolStripMenuItem fileLoadTextures;
        private System.Windows.Forms.ToolStripMenuItem fileLoadTexturesFromFolder;
        private System.Windows.Forms.ToolStripMenuItem fileLoadTexturesFromFile;
        private System.Windows.Forms.ToolStripMenuItem fileLoadTexturesFromBigfile;
        private System.Windows.Forms.ToolStripMenuItem viewTextureFiltering;
        private System.Windows.Forms.ToolStripMenuItem viewWireframe;
        private System.Windows.Forms.ToolStripMenuItem viewShowTextures;
        private System.Windows.Forms.ToolStripMenuItem viewLightAndShade;
        private System.Windows.Forms.ToolStripMenuItem viewCullMode;
        private System.Windows.Forms.ToolStripMenuItem viewCullModeClockwise;
        private System.Windows.Forms.ToolStripMenuItem viewCullModeAntiClockwise;
        private System.Windows.Forms.ToolStripMenuItem viewCullModeNoCulling;
        private System.Windows.Forms.ToolStripMenuItem fileSaveAll;
        private System.Windows.Forms.ToolStripMenuItem viewResetAll;

        /// <summary>
        /// The single loader behind the form; every file, texture, view and keyboard action goes
        /// through it, and it is given renderWindow to draw into.
        /// </summary>
        private MeshLoader GexMesh;

        /// <summary>
        /// A non-empty first argument is loaded as a mesh, chosen by extension, with rendering
        /// paused while it loads.
        /// </summary>
        public ModelEx(int width, int height, bool isWindowed, string name, ref string[] args)
		{
            this.InitializeComponent();

			if (!isWindowed)
				this.FormBorderStyle = FormBorderStyle.None;
			
			this.Name = name;
			this.Text = name;

			GexMesh = new MeshLoader(renderWindow, isWindowed);
			
			mainMenu.BringToFront();
            // Keys pressed while the panel has focus reach KeyboardControls through this event.
            renderWindow.PreviewKeyDown += new PreviewKeyDownEventHandler(this.KeyboardControls);
			if (args != null && args.Length > 0 && args[0] != "")
            {
                GexMesh.pauseRendering = true;
                // The extension is lowercased, so "MODEL.DRM" still matches ".drm".
                string fileext = Path.GetExtension(args[0]).ToLower();

                try
                {
                    switch (fileext)
                    {
                        case ".x":
                            GexMesh.LoadDXMesh(args[0]);
                            break;
                        case ".srobj":
                        case ".drm":
                        case ".pcm":
                            GexMesh.LoadGexMesh(args[0]);
                            break;
                        default:
                            // Unknown extensions throw into the same catch as load errors, so they
                            // get the same message box.
                            throw new Exception("Invalid file type");
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Could not load the file", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    GexMesh.pauseRendering = false;
                    // Closing inside the constructor disposes the form, which is what Main's
                    // IsDisposed check detects.
                    this.Close();
                }

				UpdateTextureList();
				
				loadTexture.Enabled = true;
				fileLoadTextures.Enabled = true;
				fileSaveAs.Enabled = true;
				fileSaveAll.Enabled = true;

                // The null sender is not the Reset All item, so only the check marks are reset and
                // the loader's view modes are left alone.
                viewResetAll_Click(null, null);
                GexMesh.pauseRendering = false;
			}
		}

        /// <summary>
        /// Arrow keys and their numeric-keypad twins both map to the same loader call; any other
        /// key is ignored here.
        /// </summary>
        private void KeyboardControls(object sender, PreviewKeyDownEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up:
                case Keys.NumPad8:
                    GexMesh.RotateUp ();
					break;
				
                case Keys.Down :
                case Keys.NumPad2:
                    GexMesh.RotateDown ();
					break;
				
                case Keys.Left :
                case Keys.NumPad4:
                    GexMesh.RotateLeft ();
					break;
				
                case Keys.Right :
                case Keys.NumPad6:
                    GexMesh.RotateRight ();
					break;
				
                case Keys.Add :
                case Keys.Oemplus:
                    GexMesh.ZoomIn();
					break;
				
                case Keys.Subtract :
                case Keys.OemMinus:
                    GexMesh.ZoomOut();
					break;
            }
        }

        #region Windows Stuff

        #region Main Function
        
        /// <summary>
        /// Windows Forms dialogs such as the open and folder browsers need a single-threaded
        /// apartment thread.
        /// </summary>
        [STAThread]
		public static void Main(string[] args) 
		{ 
			//This will be first because the constructor may load disk files
			//and display the progress any error messages in an open window
			ModelEx app = new ModelEx(800, 600, true, "SR1-ModelEx v2.0", ref args);
			
			// A failed command-line load leaves the form disposed, and showing or running it then
			// would fail.
			if(!app.IsDisposed)
			{
				app.Show();
				Application.Run(app);
			}
		}

        #endregion

        #region Init Code

        /// <summary>
        /// Save, Save All, Load Textures and the texture Load button start disabled and are enabled
        /// only after a mesh loads; No Culling, lighting, textures and filtering start checked, the
        /// same state viewResetAll_Click restores.
        /// </summary>
        private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModelEx));
			this.mainMenu = new System.Windows.Forms.MenuStrip();
			this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.fileOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.fileSaveAs = new System.Windows.Forms.ToolStripMenuItem();
			this.fileSaveAll = new System.Windows.Forms.ToolStripMenuItem();
			this.fileLoadTextures = new System.Windows.Forms.ToolStripMenuItem();
			this.fileLoadTexturesFromFolder = new System.Windows.Forms.ToolStripMenuItem();
			this.fileLoadTexturesFromFile = new System.Windows.Forms.ToolStripMenuItem();
			this.fileLoadTexturesFromBigfile = new System.Windows.Forms.ToolStripMenuItem();
			this.fileExit = new System.Windows.Forms.ToolStripMenuItem();
			this.viewMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.viewResetPosition = new System.Windows.Forms.ToolStripMenuItem();
			this.viewCullMode = new System.Windows.Forms.ToolStripMenuItem();
			this.viewCullModeClockwise = new System.Windows.Forms.ToolStripMenuItem();
			this.viewCullModeAntiClockwise = new System.Windows.Forms.ToolStripMenuItem();
			this.viewCullModeNoCulling = new System.Windows.Forms.ToolStripMenuItem();
			this.viewLightAndShade = new System.Windows.Forms.ToolStripMenuItem();
			this.viewShowTextures = new System.Windows.Forms.ToolStripMenuItem();
			this.viewTextureFiltering = new System.Windows.Forms.ToolStripMenuItem();
			this.viewWireframe = new System.Windows.Forms.ToolStripMenuItem();
			this.texturesList = new System.Windows.Forms.ComboBox();
			this.loadTexture = new TabOnlyButton();
			this.renderWindow = new RenderPanel();
			this.viewResetAll = new System.Windows.Forms.ToolStripMenuItem();
			this.mainMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileMenu,
			this.viewMenu});
			this.mainMenu.Location = new System.Drawing.Point(0, 0);
			this.mainMenu.Name = "mainMenu";
			this.mainMenu.Size = new System.Drawing.Size(594, 24);
			this.mainMenu.TabIndex = 1;
			// 
			// fileMenu
			// 
			this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileOpen,
			this.fileSaveAs,
			this.fileSaveAll,
			this.fileLoadTextures,
			this.fileExit});
			this.fileMenu.Name = "fileMenu";
			this.fileMenu.Size = new System.Drawing.Size(35, 20);
			this.fileMenu.Text = "File";
			// 
			// fileOpen
			// 
			this.fileOpen.Name = "fileOpen";
			this.fileOpen.Size = new System.Drawing.Size(154, 22);
			this.fileOpen.Text = "Open...";
			this.fileOpen.Click += new System.EventHandler(this.fileOpen_Click);
			// 
			// fileSaveAs
			// 
			this.fileSaveAs.Enabled = false;
			this.fileSaveAs.Name = "fileSaveAs";
			this.fileSaveAs.Size = new System.Drawing.Size(154, 22);
			this.fileSaveAs.Text = "Save As...";
			this.fileSaveAs.Click += new System.EventHandler(this.fileSaveAs_Click);
			// 
			// fileSaveAll
			// 
			this.fileSaveAll.Enabled = false;
			this.fileSaveAll.Name = "fileSaveAll";
			this.fileSaveAll.Size = new System.Drawing.Size(154, 22);
			this.fileSaveAll.Text = "Save All...";
			this.fileSaveAll.Click += new System.EventHandler(this.fileSaveAll_Click);
			// 
			// fileLoadTextures
			// 
			this.fileLoadTextures.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileLoadTexturesFromFolder,
			this.fileLoadTexturesFromFile,
			this.fileLoadTexturesFromBigfile});
			this.fileLoadTextures.Enabled = false;
			this.fileLoadTextures.Name = "fileLoadTextures";
			this.fileLoadTextures.Size = new System.Drawing.Size(154, 22);
			this.fileLoadTextures.Text = "Load Textures";
			// 
			// fileLoadTexturesFromFolder
			// 
			this.fileLoadTexturesFromFolder.Name = "fileLoadTexturesFromFolder";
			this.fileLoadTexturesFromFolder.Size = new System.Drawing.Size(186, 22);
			this.fileLoadTexturesFromFolder.Text = "From Folder...";
			this.fileLoadTexturesFromFolder.Click += new System.EventHandler(this.fileLoadTexturesFromFolder_Click);
			// 
			// fileLoadTexturesFromFile
			// 
			this.fileLoadTexturesFromFile.Enabled = false;
			this.fileLoadTexturesFromFile.Name = "fileLoadTexturesFromFile";
			this.fileLoadTexturesFromFile.Size = new System.Drawing.Size(186, 22);
			this.fileLoadTexturesFromFile.Text = "From Textures File...";
			// 
			// fileLoadTexturesFromBigfile
			// 
			this.fileLoadTexturesFromBigfile.Enabled = false;
			this.fileLoadTexturesFromBigfile.Name = "fileLoadTexturesFromBigfile";
			this.fileLoadTexturesFromBigfile.Size = new System.Drawing.Size(186, 22);
			this.fileLoadTexturesFromBigfile.Text = "From Bigfile...";
			// 
			// fileExit
			// 
			this.fileExit.Name = "fileExit";
			this.fileExit.Size = new System.Drawing.Size(154, 22);
			this.fileExit.Text = "Exit";
			this.fileExit.Click += new System.EventHandler(this.fileExit_Click);
			// 
			// viewMenu
			// 
			this.viewMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.viewResetAll,
			this.viewResetPosition,
			this.viewCullMode,
			this.viewLightAndShade,
			this.viewShowTextures,
			this.viewTextureFiltering,
			this.viewWireframe});
			this.viewMenu.Name = "viewMenu";
			this.viewMenu.Size = new System.Drawing.Size(41, 20);
			this.viewMenu.Text = "View";
			// 
			// viewResetPosition
			// 
			this.viewResetPosition.Name = "viewResetPosition";
			this.viewResetPosition.Size = new System.Drawing.Size(164, 22);
			this.viewResetPosition.Text = "Reset Position";
			this.viewResetPosition.Click += new System.EventHandler(this.viewResetPosition_Click);
			// 
			// viewCullMode
			// 
			this.viewCullMode.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.viewCullModeClockwise,
			this.viewCullModeAntiClockwise,
			this.viewCullModeNoCulling});
			this.viewCullMode.Name = "viewCullMode";
			this.viewCullMode.Size = new System.Drawing.Size(164, 22);
			this.viewCullMode.Text = "Cull Mode";
			// 
			// viewCullModeClockwise
			// 
			this.viewCullModeClockwise.Name = "viewCullModeClockwise";
			this.viewCullModeClockwise.Size = new System.Drawing.Size(154, 22);
			this.viewCullModeClockwise.Text = "Clockwise";
			this.viewCullModeClockwise.Click += new System.EventHandler(this.viewCullModeClockwise_Click);
			// 
			// viewCullModeAntiClockwise
			// 
			this.viewCullModeAntiClockwise.Name = "viewCullModeAntiClockwise";
			this.viewCullModeAntiClockwise.Size = new System.Drawing.Size(154, 22);
			this.viewCullModeAntiClockwise.Text = "Anti-Clockwise";
			this.viewCullModeAntiClockwise.Click += new System.EventHandler(this.viewCullModeAntiClockwise_Click);
			// 
			// viewCullModeNoCulling
			// 
			this.viewCullModeNoCulling.Checked = true;
			this.viewCullModeNoCulling.CheckState = System.Windows.Forms.CheckState.Checked;
			this.viewCullModeNoCulling.Name = "viewCullModeNoCulling";
			this.viewCullModeNoCulling.Size = new System.Drawing.Size(154, 22);
			this.viewCullModeNoCulling.Text = "No Culling";
			this.viewCullModeNoCulling.Click += new System.EventHandler(this.viewCullModeNoCulling_Click);
			// 
			// viewLightAndShade
			// 
			this.viewLightAndShade.Checked = true;
			this.viewLightAndShade.CheckState = System.Windows.Forms.CheckState.Checked;
			this.viewLightAndShade.Name = "viewLightAndShade";
			this.viewLightAndShade.Size = new System.Drawing.Size(164, 22);
			this.viewLightAndShade.Text = "Lighting/Shading";
			this.viewLightAndShade.Click += new System.EventHandler(this.viewLightAndShade_Click);
			// 
			// viewShowTextures
			// 
			this.viewShowTextures.Checked = true;
			this.viewShowTextures.CheckState = System.Windows.Forms.CheckState.Checked;
			this.viewShowTextures.Name = "viewShowTextures";
			this.viewShowTextures.Size = new System.Drawing.Size(164, 22);
			this.viewShowTextures.Text = "Show Textures";
			this.viewShowTextures.Click += new System.EventHandler(this.viewShowTextures_Click);
			// 
			// viewTextureFiltering
			// 
			this.viewTextureFiltering.Checked = true;
			this.viewTextureFiltering.CheckState = System.Windows.Forms.CheckState.Checked;
			this.viewTextureFiltering.Name = "viewTextureFiltering";
			this.viewTextureFiltering.Size = new System.Drawing.Size(164, 22);
			this.viewTextureFiltering.Text = "Texture Filtering";
			this.viewTextureFiltering.Click += new System.EventHandler(this.viewTextureFiltering_Click);
			// 
			// viewWireframe
			// 
			this.viewWireframe.Name = "viewWireframe";
			this.viewWireframe.Size = new System.Drawing.Size(164, 22);
			this.viewWireframe.Text = "Wireframe";
			this.viewWireframe.Click += new System.EventHandler(this.viewWireframe_Click);
			// 
			// texturesList
			// 
			this.texturesList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.texturesList.FormattingEnabled = true;
			this.texturesList.Location = new System.Drawing.Point(50, 40);
			this.texturesList.Name = "texturesList";
			this.texturesList.Size = new System.Drawing.Size(425, 21);
			this.texturesList.TabIndex = 2;
			// 
			// loadTexture
			// 
			this.loadTexture.Enabled = false;
			this.loadTexture.Location = new System.Drawing.Point(480, 40);
			this.loadTexture.Name = "loadTexture";
			this.loadTexture.Size = new System.Drawing.Size(70, 21);
			this.loadTexture.TabIndex = 3;
			this.loadTexture.Text = "Load...";
			this.loadTexture.UseVisualStyleBackColor = true;
			this.loadTexture.Click += new System.EventHandler(this.fileLoadTexture_Click);
			// 
			// renderWindow
			// 
			this.renderWindow.BackColor = System.Drawing.Color.Gray;
			this.renderWindow.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.renderWindow.Location = new System.Drawing.Point(50, 70);
			this.renderWindow.Name = "renderWindow";
			this.renderWindow.Size = new System.Drawing.Size(500, 500);
			this.renderWindow.TabIndex = 0;
			this.renderWindow.TabStop = true;
			// 
			// viewResetAll
			// 
			this.viewResetAll.Name = "viewResetAll";
			this.viewResetAll.Size = new System.Drawing.Size(164, 22);
			this.viewResetAll.Text = "Reset All";
			this.viewResetAll.Click += new System.EventHandler(this.viewResetAll_Click);
			// 
			// ModelEx
			// 
			this.ClientSize = new System.Drawing.Size(594, 625);
			this.Controls.Add(this.loadTexture);
			this.Controls.Add(this.texturesList);
			this.Controls.Add(this.renderWindow);
			this.Controls.Add(this.mainMenu);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.mainMenu;
			this.MaximizeBox = false;
			this.Name = "ModelEx";
			this.Text = "SR1-ModelEx v2.0";
			this.mainMenu.ResumeLayout(false);
			this.mainMenu.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

        #endregion

        #region File Function

        /// <summary>
        /// Rebuilds the combo from the loader's texture names; with no names it stays empty and
        /// SelectedIndex stays -1.
        /// </summary>
        private void UpdateTextureList()
		{
			texturesList.Items.Clear();

			string[] filenames = GexMesh.TextureNames;
			if (filenames.Length == 0)
				return;

            for (int x = 0; x < filenames.Length; x++)
            {
				texturesList.Items.Add  (filenames[x]);
            }

			// Selecting the first entry means fileLoadTexture_Click has a valid index to replace
			// whenever the list is non-empty.
			texturesList.SelectedIndex = 0;
		}

		private void fileOpen_Click(object sender, System.EventArgs e)
		{
			bool success = true;

			GexMesh.pauseRendering = true;
			
			OpenFileDialog dlg = new OpenFileDialog();
			
			// Set filter for file extension and default file extension
			dlg.CheckFileExists   = true;
			dlg.CheckPathExists   = true;
			dlg.Filter            = "Soul Reaver Mesh Files|*.SRObj;*.drm;*.pcm"+
								   "|Soul Reaver DRM Files (*.drm)|*.drm" +
								   "|Soul Reaver PCM Files (*.pcm)|*.pcm" +
								   "|DirectX Mesh Files (*.x)|*.x" +
								   "|All Files (*.*)|*.*";
			dlg.DefaultExt        = "drm";
			
			DialogResult result = dlg.ShowDialog();
			
			// Process open file dialog box results
			if (result == DialogResult.OK)
			{
				try
                {
					// FilterIndex counts from 1: filters 1 to 3 always use LoadGexMesh, 4 uses
					// LoadDXMesh, and 5 (All Files) goes by extension; for example "box.x" picked
					// under filter 1 still goes to LoadGexMesh.
					if (dlg.FilterIndex < 4 || (dlg.FilterIndex == 5 && Path.GetExtension(dlg.FileName).ToLower() != ".x"))
						GexMesh.LoadGexMesh(dlg.FileName);
					else
						GexMesh.LoadDXMesh(dlg.FileName);
                }
                catch (Exception expt)
                {
                    System.Windows.Forms.MessageBox.Show(expt.Message, "Could not load the file", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					success = false;
                }
				
                // The texture list is refreshed even when the load threw.
                UpdateTextureList();
			}

			if (result == DialogResult.OK && success)
			{
				loadTexture.Enabled = true;
				fileLoadTextures.Enabled = true;
				fileSaveAs.Enabled = true;
				fileSaveAll.Enabled = true;

				// This sender is the Open item, not Reset All, so only the check marks are reset.
				viewResetAll_Click(sender, e);
			}

			GexMesh.pauseRendering = false;
			renderWindow.Focus();
			renderWindow.Invalidate();
		}

		/// <summary>
		/// The chosen PNG is loaded into the slot of the texture selected in the combo, then the
		/// list is rebuilt to show the new name.
		/// </summary>
		private void fileLoadTexture_Click(object sender, System.EventArgs e)
		{	
			GexMesh.pauseRendering = true;
			
			OpenFileDialog dlg = new OpenFileDialog();
			
			// Set filter for file extension and default file extension
			dlg.CheckFileExists   = true;
			dlg.CheckPathExists   = true;
			dlg.Filter            = "PNG (*.PNG)|*.PNG";
			dlg.DefaultExt        = "PNG";
			
			DialogResult result = dlg.ShowDialog();
			
			// Process open file dialog box results
			if (result == DialogResult.OK)
			{
				GexMesh.LoadTexture(dlg.FileName, texturesList.SelectedIndex);
                UpdateTextureList();
			}

			GexMesh.pauseRendering = false;
			renderWindow.Focus();
			renderWindow.Invalidate();
		}

		private void fileLoadTexturesFromFolder_Click(object sender, System.EventArgs e)
		{	
			GexMesh.pauseRendering = true;
			
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			
			dlg.Description = "Load all required textures from the current folder";
			dlg.ShowNewFolderButton = false;
			dlg.SelectedPath = Directory.GetCurrentDirectory();

			DialogResult result = dlg.ShowDialog();
			
			if (result == DialogResult.OK)
			{
				GexMesh.LoadTexturesFromFolder(dlg.SelectedPath);
			}

			GexMesh.pauseRendering = false;
			renderWindow.Focus();
			renderWindow.Invalidate();
		}

		private void fileExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Shared by Save As and Save All; the sender tells them apart, and Save All gets per-file
		/// overwrite prompts and a true third argument to SaveDlg_FileOk and SaveDXMesh.
		/// </summary>
		private void fileSaveAs_Click(object sender, System.EventArgs e)
		{
			GexMesh.pauseRendering = true;
			
			SaveFileDialog dlg = new SaveFileDialog();
			
			// Set filter for file extension and default file extension
			dlg.Filter            = "DirectX Mesh Files (Text)(*.x)|*.x" +
								   "|DirectX Mesh Files (Binary)(*.x)|*.x" +
								   "|DirectX Mesh Files (Compressed)(*.x)|*.x";
			dlg.DefaultExt        = "x";
			// Defaults to the third filter, compressed .x, and to the mesh's own name.
			dlg.FilterIndex		  = 3;
			dlg.FileName		  = GexMesh.name + ".x";

			// For Save All the dialog's own overwrite prompt is turned off and SaveDlg_FileOk asks
			// about the mesh file, the effect file and each texture file instead.
			if (sender != this.fileSaveAs)
			{
				// disable the default overwrite prompt
				dlg.CheckFileExists   = false;
				dlg.OverwritePrompt = false;
				dlg.FileOk += new System.ComponentModel.CancelEventHandler(this.SaveDlg_FileOk);
			}
			
			DialogResult result = dlg.ShowDialog();
			
			// Process save file dialog box results
			if (result == DialogResult.OK)
			{
				XFileFormat format = XFileFormat.Text; 
				// Maps the 1-based FilterIndex to the matching X file format; 1 is text, 2 binary,
				// 3 compressed.
				switch (dlg.FilterIndex)
				{
					case 1: format = XFileFormat.Text; break;
					case 2: format = XFileFormat.Binary; break;
					case 3: format = XFileFormat.Compressed; break;
				}
				GexMesh.SaveDXMesh(dlg.FileName, format, (sender != this.fileSaveAs));
            }

			GexMesh.pauseRendering = false;
			renderWindow.Focus();
			renderWindow.Invalidate();
		}

		private void fileSaveAll_Click(object sender, System.EventArgs e)
		{
			this.fileSaveAs_Click(sender, e);
		}

		/// <summary>
		/// Runs before the save dialog closes; setting e.Cancel keeps the dialog open so the user
		/// can pick another name.
		/// </summary>
		private void SaveDlg_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			SaveFileDialog dlg = (SaveFileDialog) sender;
			DialogResult result;

			if (File.Exists(dlg.FileName))
			{
				result = MessageBox.Show(	"File " + dlg.FileName + " already exists." + Environment.NewLine +
											"Do you want to replace it?", "Save As", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
				// Cancel on the mesh file itself stops the whole save before any other file is
				// asked about.
				if (result == DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
			}

			string effectFile = GexMesh.EffectFileName(dlg.FileName);
			if (File.Exists(effectFile))
			{
				result = MessageBox.Show(	"File " + effectFile + " already exists." + Environment.NewLine +
											"Do you want to replace it?", "Save As", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
				// Yes or No on the effect file is passed to the loader, which saves or skips that
				// file by it; the save itself goes on either way.
				GexMesh.AllowEffectOverwrite(result == DialogResult.Yes);
			}

			// Entries in the returned array may be null and are skipped; index i is passed back so
			// each answer matches its texture.
			string[] textureFiles = GexMesh.GetTextureFileNames(dlg.FileName);
			for (int i = 0; i < textureFiles.Length; i++)
			{
				if (textureFiles[i] != null && File.Exists(textureFiles[i]))
				{
					result = MessageBox.Show(	"File " + textureFiles[i] + " already exists." + Environment.NewLine +
												"Do you want to replace it?", "Save As", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
					GexMesh.AllowTextureOverwrite(i, result == DialogResult.Yes);
					if (result == DialogResult.Cancel)
					{
						e.Cancel = true;
					}
				}
			}

			if (e.Cancel)
			{
				MessageBox.Show("No files were overwritten", "Save Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		#endregion

		#region View Function

		/// <summary>
		/// Only a click on Reset All itself resets the loader's view modes; other callers pass a
		/// different sender to reset the check marks alone.
		/// </summary>
		private void viewResetAll_Click(object sender, System.EventArgs e)
		{
			if (sender == this.viewResetAll)
				GexMesh.ResetViewModes();

			this.viewCullModeClockwise.Checked = false;
			this.viewCullModeAntiClockwise.Checked = false;
			this.viewCullModeNoCulling.Checked = true;
			this.viewLightAndShade.Checked = true;
			this.viewShowTextures.Checked = true;
			this.viewWireframe.Checked = false;
			this.viewTextureFiltering.Checked = true;
		}

		private void viewResetPosition_Click(object sender, System.EventArgs e)
		{
			GexMesh.ResetTransforms();
		}

		/// <summary>
		/// Each view toggle flips its own check mark first and then copies the new state to the
		/// matching loader switch, keeping the two in step.
		/// </summary>
		private void viewTextureFiltering_Click(object sender, System.EventArgs e)
		{
			viewTextureFiltering.Checked = !viewTextureFiltering.Checked;
			GexMesh.FilterTextures = viewTextureFiltering.Checked;
		}

		private void viewWireframe_Click(object sender, System.EventArgs e)
		{
			viewWireframe.Checked = !viewWireframe.Checked;
			GexMesh.WireFrameMode = viewWireframe.Checked;
		}

		private void viewShowTextures_Click(object sender, System.EventArgs e)
		{
			viewShowTextures.Checked = !viewShowTextures.Checked;
			GexMesh.UseTextures = viewShowTextures.Checked;
		}

		private void viewLightAndShade_Click(object sender, System.EventArgs e)
		{
			viewLightAndShade.Checked = !viewLightAndShade.Checked;
			GexMesh.UseLighting = viewLightAndShade.Checked;
		}

		/// <summary>
		/// The three cull mode items act as a radio group: each handler sets its mode and leaves
		/// exactly one item checked.
		/// </summary>
		private void viewCullModeClockwise_Click(object sender, System.EventArgs e)
		{
			GexMesh.SetCullMode(MeshLoader.CullMode.Clockwise);
			this.viewCullModeClockwise.Checked = true;
			this.viewCullModeAntiClockwise.Checked = false;
			this.viewCullModeNoCulling.Checked = false;
		}

		private void viewCullModeAntiClockwise_Click(object sender, System.EventArgs e)
		{
			GexMesh.SetCullMode(MeshLoader.CullMode.CounterClockwise);
			this.viewCullModeClockwise.Checked = false;
			this.viewCullModeAntiClockwise.Checked = true;
			this.viewCullModeNoCulling.Checked = false;
		}

		private void viewCullModeNoCulling_Click(object sender, System.EventArgs e)
		{
			GexMesh.SetCullMode(MeshLoader.CullMode.None);	
			this.viewCullModeClockwise.Checked = false;
			this.viewCullModeAntiClockwise.Checked = false;
			this.viewCullModeNoCulling.Checked = true;
		}

		#endregion

        #endregion
    }

    /// <summary>
    /// A panel that can take keyboard focus and keeps it after non-Tab keys, so rotate and zoom
    /// keys keep reaching KeyboardControls.
    /// </summary>
    public class RenderPanel : System.Windows.Forms.Panel
    {
        private bool okToLeave = true;

        public RenderPanel()
        {
            this.SetStyle(ControlStyles.Selectable, true);
            // Opaque with AllPaintingInWmPaint skips the background erase, leaving all painting of
            // the panel to the renderer.
            this.SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnClick(EventArgs e)
        {
            // Clicking the panel gives it focus, so keyboard control works after a mouse click.
            this.Focus();
            base.OnClick(e);
        }

        /// <summary>
        /// After a non-Tab key, the next loss of focus is undone once and the flag reset, so focus
        /// can only leave freely by Tab or by a loss with no key before it.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            if (!okToLeave)
            {
                this.Focus();
                okToLeave = true;
            }

            base.OnLostFocus(e);
        }

        /// <summary>
        /// Any key other than Tab arms the focus pull-back in OnLostFocus.
        /// </summary>
        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode != Keys.Tab)
            {
                okToLeave = false;
            }

            base.OnPreviewKeyDown(e);
        }
    }

    /// <summary>
    /// A button with the same rule as RenderPanel: after any non-Tab key it takes focus back once,
    /// so only Tab moves away from it.
    /// </summary>
    public class TabOnlyButton : System.Windows.Forms.Button
    {
        private bool okToLeave = true;

        protected override void OnLostFocus(EventArgs e)
        {
            if (!okToLeave)
            {
                this.Focus();
                okToLeave = true;
            }

            base.OnLostFocus(e);
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode != Keys.Tab)
            {
                okToLeave = false;
            }

            base.OnPreviewKeyDown(e);
        }
    }

    #region Mesh Classes

    #region Struct/Classes

    /// <summary>
    /// Three 16-bit signed components; the constructor is private, so code outside this struct
    /// starts from the zeroed default.
    /// </summary>
    public struct ExVector
    {
        public short x;
        public short y;
        public short z;

        private ExVector(short x, short y, short z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static ExVector operator+(ExVector v1, ExVector v2)
        {
            // Sums are done in int and cast back to short, which wraps in the default unchecked
            // context: 30000 + 5000 gives -30536.
            return new ExVector((short) (v1.x + v2.x), (short) (v1.y + v2.y), (short) (v1.z + v2.z));
        }
    }

    public struct ExVertex
    {
        public ExVector worldPos;
        public ExVector normal;
        public byte u;
        public byte v;
        public uint colour;
    }

    public struct ExPolygon
    {
        public ExMaterial material;
    }

    public class ExMaterial
    {
        public ushort ID;

        public bool textureUsed;
        public ushort textureID;
        public uint colour;
        public string textureName;
    }

    /// <summary>
    /// A singly linked list that hands back one shared ExMaterial for each distinct material.
    /// </summary>
    public class ExMaterialList
    {
        private ExMaterialList _next;
        public ExMaterial material;

        public ExMaterialList next
        {
            get {return this._next;}
        }

        public ExMaterialList(ExMaterial material)
        {
            this.material = material;
            this._next = null;
        }

        /// <summary>
        /// Walks the list by recursion and returns the first stored material equal to the argument,
        /// otherwise appends the argument at the tail and returns it; callers should use the
        /// returned object.
        /// </summary>
        public ExMaterial AddToList(ExMaterial material)
        {
            // Equality covers textureID, colour and textureUsed only, so two materials that differ
            // just in ID or textureName merge into the first one stored.
            if ((material.textureID == this.material.textureID) && (material.colour == this.material.colour) && (material.textureUsed == this.material.textureUsed))
                return this.material;
            else if (next != null)
            {
                return next.AddToList(material);
            }
            else
            {
                this._next = new ExMaterialList(material);
                return material;
            }
        }
    }

    #endregion

    #region BSP Tree Classes

    public class ExBSPTree
    {
        public uint dataPos;

        public bool isLeaf;
        public ExBSPTree leftChild;
        public ExBSPTree rightChild;
    }

    /// <summary>
    /// A last-in-first-out stack of trees built as a linked chain of private nodes, each pointing
    /// to the one pushed before it.
    /// </summary>
    public class ExBSPTreeStack
    {
        private Node currentNode;

        public void Push(ExBSPTree tree)
        {
            Node lastNode = this.currentNode;
            this.currentNode = new Node();
            this.currentNode.tree = tree;
            this.currentNode.lastNode = lastNode;
        }

        /// <summary>
        /// An empty stack returns null, so null cannot tell an empty stack from a pushed null tree.
        /// </summary>
        public ExBSPTree Pop()
        {
            if (this.currentNode == null)
                return null;

            ExBSPTree result = this.currentNode.tree;
            this.currentNode = this.currentNode.lastNode;

            return result;
        }

        /// <summary>
        /// Reads the most recently pushed tree without removing it, or null when the stack is
        /// empty.
        /// </summary>
        public ExBSPTree Top
        {
            get
            {
                if (this.currentNode == null)
                    return null;

                return this.currentNode.tree;
            }
        }

        private class Node
        {
            public ExBSPTree tree;
            public Node lastNode;
        }
    }

    #endregion

	#endregion
}
