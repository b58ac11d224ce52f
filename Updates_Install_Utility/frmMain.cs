/*
 * Drives a hotfix install from a Windows Forms window. On load it reads UpdateInstall.XML beside
 * the executable. The first pass checks the required product and version against registry entries
 * and sets ReqProduct, ReqVersion and bIsInstalled. The second pass resolves each FILE entry's
 * keyword to a target folder, queues clsCommands items in m_arrCommands and collects warnings for
 * entries it cannot place; it must follow the first because several keyword cases read
 * bIsInstalled. A version mismatch, a cancelled wait for processes holding a file, or an existing
 * folder named after the update GUID under the backup location stops the run with a message.
 * Otherwise the licence is shown, and Install hands the queue, backup location and update details
 * to frmInstallLog.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Updates_Install_Utility
{
    public class frmMain : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnInstall;
        /// <summary>
        /// Default root for backups and the control panel executable. It ends with a backslash
        /// because paths are built by appending to it, and frmMain_Load replaces it with the
        /// windir-based folder before the licence step.
        /// </summary>
        private string m_BackupLocation = @"C:\Windows\$IxvotoUpdates$\";
        /// <summary>
        /// Queue of clsCommands entries. ReadXMLFile creates it anew and GetInstallKeywordLocation
        /// fills it; an empty queue keeps Install disabled.
        /// </summary>
        private ArrayList m_arrCommands;
        /// <summary>
        /// Name, product, version and GUID read from the manifest; passed by reference to the
        /// install log form.
        /// </summary>
        UpdateDetails m_UpdateDetail = new UpdateDetails();
		/// <summary>
		/// True only while a close would come from the user. Every programmatic Close first sets it
		/// false, so frmMain_Closing skips the confirmation.
		/// </summary>
		private bool m_ShowCancelMessage = true;
		private System.Windows.Forms.RichTextBox txtPreReq;
        private System.Windows.Forms.TextBox txtHidden;
        /// <summary>
        /// Pipe-delimited colouring rules built in frmMain_Load.
        /// </summary>
        private ArrayList arrColorSyntaxLog;
        private ArrayList arrColorSyntaxPre;
        private System.Windows.Forms.Button btnViewUpdates;
        /// <summary>
        /// The leading backslash lets it be appended directly to a folder path.
        /// </summary>
        private string m_ControlPanelFile = "\\Updates Control Panel.exe";
        private string m_Title = "Updates Install Utility";
		/// <summary>
		/// Set only when CheckITWASVersion confirms the installed version.
		/// GetInstallKeywordLocation requires it for the GAC, GAC32, COMMONFILES_INSTALL and
		/// GACUTIL keywords.
		/// </summary>
		private bool bIsInstalled = false;
		/// <summary>
		/// Each ...Update flag (m_LFSECCommonUpdate, m_IsThisInBatchUpdate, m_IsThisIABatch8Update)
		/// marks that the manifest has a FILE with that keyword. Each matching ...Found flag marks
		/// that its location was resolved, and ReadXMLFile pairs them to decide whether Install is
		/// enabled.
		/// </summary>
		private bool m_LFSECCommonUpdate = false;
		private bool m_LFSECCommonReqFound = false;
		private bool m_bInBatchFound = false;
		private bool m_IsThisInBatchUpdate = false;
		private bool m_bIABatch8Found = false;
		private bool m_IsThisIABatch8Update = false;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Licence text taken from the README element and shown by frmLicense.
        /// </summary>
        private string m_ReadME = "";
        /// <summary>
        /// Required product and version from the manifest, set by CheckITWASVersion and reused in
        /// the not-installed message.
        /// </summary>
        private string ReqProduct = "";
        private string ReqVersion = "";
		private string m_updateName = "";
        /// <summary>
        /// Scratch values written only by the LFSECCOMMON case: the file expected in the common
        /// folder and the lower-cased name searched for among loaded modules.
        /// </summary>
        private string strTempFile = "";
        private string fileFullName = "";
        /// <summary>
        /// Registry findings appended by CheckITWASVersion without separators, and shown only when
        /// that method catches an exception.
        /// </summary>
        private StringBuilder m_logMessages = new StringBuilder();
        /// <summary>
        /// Set when the user cancels the wait for processes holding a file; frmMain_Load then
        /// aborts with the interrupted message.
        /// </summary>
        private bool m_HotfixBinaryUsingProcessFound = false;

        /// <summary>
        /// Fills a caller buffer with module handles and reports in lpcbNeeded the bytes the full
        /// list needs; ModuleLoaded derives its module count from that value.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern int EnumProcessModules(IntPtr hProcess, [Out] IntPtr lphModule, uint cb, out uint lpcbNeeded);

        [DllImport("psapi.dll")]
        public static extern int EnumProcessModulesEx(IntPtr hProcess, [Out] IntPtr lphModule, uint cb, out uint lpcbNeeded, uint dwFilterFlag);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In] [MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Writes the full path of a module loaded in another process into lpBaseName, up to nSize
        /// characters.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In] [MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Builds the controls only; all checks run later, in frmMain_Load.
        /// </summary>
        public frmMain()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Designer components are released only on an explicit Dispose, not from the
            // finalizer.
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( frmMain ) );
            this.btnInstall = new System.Windows.Forms.Button ();
            this.txtPreReq = new System.Windows.Forms.RichTextBox ();
            this.txtHidden = new System.Windows.Forms.TextBox ();
            this.btnViewUpdates = new System.Windows.Forms.Button ();
            this.pictureBox1 = new System.Windows.Forms.PictureBox ();
            this.label2 = new System.Windows.Forms.Label ();
            this.label1 = new System.Windows.Forms.Label ();
            this.SuspendLayout ();
            // 
            // btnInstall
            // 
            this.btnInstall.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F );
            this.btnInstall.Location = new System.Drawing.Point ( 488, 360 );
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size ( 104, 24 );
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "&Install";
            this.btnInstall.Click += new System.EventHandler ( this.btnInstall_Click );
            // 
            // txtPreReq
            // 
            this.txtPreReq.BackColor = System.Drawing.SystemColors.Window;
            this.txtPreReq.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtPreReq.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (System.Byte)( 0 ) ) );
            this.txtPreReq.Location = new System.Drawing.Point ( 8, 73 );
            this.txtPreReq.Name = "txtPreReq";
            this.txtPreReq.ReadOnly = true;
            this.txtPreReq.Size = new System.Drawing.Size ( 696, 271 );
            this.txtPreReq.TabIndex = 10;
            this.txtPreReq.Text = "";
            // 
            // txtHidden
            // 
            this.txtHidden.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (System.Byte)( 0 ) ) );
            this.txtHidden.Location = new System.Drawing.Point ( 744, 8 );
            this.txtHidden.Name = "txtHidden";
            this.txtHidden.Size = new System.Drawing.Size ( 56, 21 );
            this.txtHidden.TabIndex = 12;
            this.txtHidden.Text = "";
            this.txtHidden.Visible = false;
            // 
            // btnViewUpdates
            // 
            this.btnViewUpdates.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F );
            this.btnViewUpdates.Location = new System.Drawing.Point ( 600, 360 );
            this.btnViewUpdates.Name = "btnViewUpdates";
            this.btnViewUpdates.Size = new System.Drawing.Size ( 104, 24 );
            this.btnViewUpdates.TabIndex = 1;
            this.btnViewUpdates.Text = "&View Updates";
            this.btnViewUpdates.Click += new System.EventHandler ( this.btnViewUpdates_Click );
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ( (System.Drawing.Image)( resources.GetObject ( "pictureBox1.Image" ) ) );
            this.pictureBox1.Location = new System.Drawing.Point ( 0, 0 );
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size ( 715, 63 );
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 16;
            this.pictureBox1.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.White;
            this.label2.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (System.Byte)( 0 ) ) );
            this.label2.Location = new System.Drawing.Point ( 8, 8 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size ( 124, 16 );
            this.label2.TabIndex = 17;
            this.label2.Text = "Ready to install update";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point ( 32, 32 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size ( 262, 16 );
            this.label1.TabIndex = 18;
            this.label1.Text = "Please read below instruction for installing updates.";
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size ( 5, 13 );
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size ( 714, 391 );
            this.Controls.Add ( this.label1 );
            this.Controls.Add ( this.label2 );
            this.Controls.Add ( this.btnViewUpdates );
            this.Controls.Add ( this.txtHidden );
            this.Controls.Add ( this.txtPreReq );
            this.Controls.Add ( this.btnInstall );
            this.Controls.Add ( this.pictureBox1 );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject ( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updates Install Utility";
            this.Closing += new System.ComponentModel.CancelEventHandler ( this.frmMain_Closing );
            this.Load += new System.EventHandler ( this.frmMain_Load );
            this.ResumeLayout ( false );
        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            // Runs the message loop until the form closes; frmMain_Load may close the form before
            // it is ever shown.
            Application.Run ( new frmMain () );
        }

        /// <summary>
        /// Fills a rectangle the size of the form with a linear gradient between the two colours,
        /// through a temporary Graphics disposed right after. The drawing is not kept and is lost
        /// on the next repaint.
        /// </summary>
        private void PaintGradientColor(Color color1, Color color2, System.Drawing.Drawing2D.LinearGradientMode mode)
        {
            System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush (new RectangleF (0, 0, Width, Height), color1, color2, mode);
            Graphics g = CreateGraphics ();
            g.FillRectangle (brush, new RectangleF (0, 0, this.Width, this.Height));
            g.Dispose ();
        }

        #region InTouch_Version_Check
        /// <summary>
        /// Reads PRODUCT and VERSION into ReqProduct and ReqVersion, then checks the registry for
        /// that product. Returns false for a missing root, a version mismatch or any
        /// SystemException, showing m_logMessages in the last case, and sets bIsInstalled only on a
        /// confirmed match.
        /// </summary>
        private bool CheckITWASVersion(string FileName)
        {
            try
            {
                string regPath = "";
                string strShortVersion = "";
                XmlDocument doc = new XmlDocument ();
                // XmlDocument.Load throws on a missing or malformed file, and the catch below
                // turns that into false.
                doc.Load ( FileName );
                if (doc.ChildNodes.Count == 0)
                    return false;
                // The root element must be the document's first child node, so nothing may precede
                // it, not even an XML declaration.
                if (doc.ChildNodes[0].Name.ToUpper () != "ROOT")
                    return false;
                // A later PRODUCT or VERSION element overwrites an earlier one; other element
                // names are ignored here.
                foreach (XmlNode node in doc.ChildNodes[0].ChildNodes)
                {
                    switch (node.Name.ToUpper ())
                    {
                        case "PRODUCT":
                            if (node.InnerText != null)
                                ReqProduct = node.InnerText;
                            break;
                        case "VERSION":
                            if (node.InnerText != null)
                                ReqVersion = node.InnerText;
                            break;
                    }
                }
                // Product names are compared case-insensitively through ToUpper.
                if (ReqProduct.ToUpper () == "GALLETO APPLICATION SERVER")
                {
                    // Keeps everything up to one character past the last dot. For example,
                    // "3.5.000" has its last dot at index 3, so it gives length 5 and "3.5.0". An
                    // empty version gives length 1 and throws, and the catch turns that into
                    // false.
                    strShortVersion = ReqVersion.Substring (0, ReqVersion.LastIndexOf (".") + 2);
                    // Each short version selects one uninstall key; a version not listed leaves
                    // regPath empty.
                    if (strShortVersion == "3.5.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8D8B0957-BD99-4984-9340-B47D173E43E8}";
                    else if (strShortVersion == "3.2.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ABF8A338-7648-4947-818A-6DAF225E3EC7}";
                    else if (strShortVersion == "3.1.3")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5C04D62E-5D3D-42ED-86A7-3A4E936E08C2}";
                    else if (strShortVersion == "3.1.2")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{113F6116-B641-4A76-AAA1-212BA3F1E811}";
                    else if (strShortVersion == "3.1.1")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{EE6C7501-F33F-47AB-958E-B87ECE5FEF48}";
                    else if (strShortVersion == "3.1.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7C6D9CB5-0BAA-41B6-B8AE-84201F52354C}";
                    else if (strShortVersion == "3.0.2")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{DDC4EEDE-7AC1-4C4C-8929-7AFB679B3030}";
                    else if (strShortVersion == "3.0.1")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1F439D0C-7A8C-4342-A19C-E806EE28FBAF}";
                    else if (strShortVersion == "3.0.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{848AE6C3-CCAE-4AEA-8F9F-C6A861699C26}";
                    else if (strShortVersion == "2.5.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{9BAFA2D3-5055-4D84-8603-29E3E044E7AC}";
                    // GetRegistryValue returns "" for a missing key or value, so an absent
                    // uninstall entry shows up as a short regVal.
                    string regVal = GetRegistryValue (Microsoft.Win32.Registry.LocalMachine, regPath, "DisplayVersion");
                    string strWAS = GetRegistryValue (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA\Framework", "RootPath");
                    m_logMessages.Append(string.Format("strWAS: {0}, strWASVer: {1}", strWAS, regVal));
                    // Requires the root folder to exist and the installed version string to have
                    // at least seven characters, as "3.5.000" does.
                    if (strWAS == "" || !Directory.Exists (strWAS) || regVal.Length < 7)
                        return false;
                    // The installed DisplayVersion must equal the manifest VERSION exactly, case
                    // included.
                    if (regVal.IndexOf (".") < 0 || ReqVersion.IndexOf (".") < 0 || regVal != ReqVersion)
                        return false;
                    this.bIsInstalled = true;
                    return true;
                }
                else if (ReqProduct.ToUpper () == "INTOUCH")
                {
                    // Same truncation as above; for example, "10.5.000" gives "10.5.0".
                    strShortVersion = ReqVersion.Substring (0, ReqVersion.LastIndexOf (".") + 2);
                    if (strShortVersion == "10.5.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8D8B0957-BD99-4984-9340-B47D173E43E8}";
                    else if (strShortVersion == "10.2.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ABF8A338-7648-4947-818A-6DAF225E3EC7}";
                    else if (strShortVersion == "10.1.3")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5C04D62E-5D3D-42ED-86A7-3A4E936E08C2}";
                    else if (strShortVersion == "10.1.2")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{113F6116-B641-4A76-AAA1-212BA3F1E811}";
                    else if (strShortVersion == "10.1.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{EE6C7501-F33F-47AB-958E-B87ECE5FEF48}";
                    else if (strShortVersion == "10.1.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7C6D9CB5-0BAA-41B6-B8AE-84201F52354C}";
                    else if (strShortVersion == "10.0.2")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{DDC4EEDE-7AC1-4C4C-8929-7AFB679B3030}";
                    else if (strShortVersion == "10.0.1")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1F439D0C-7A8C-4342-A19C-E806EE28FBAF}";
                    else if (strShortVersion == "10.0.0")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{848AE6C3-CCAE-4AEA-8F9F-C6A861699C26}";
                    else if (ReqVersion.Substring (0, ReqVersion.LastIndexOf (".")) == "9.5")
                        regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{9BAFA2D3-5055-4D84-8603-29E3E044E7AC}";
                    // The compared version comes from the product's own installation key, not from
                    // the uninstall key chosen above.
                    string strIT = GetRegistryValue (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\InTouch\Installation", "InstallPath");
                    string regVal = GetRegistryValue (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\InTouch\Installation", "Version");
                    m_logMessages.Append(string.Format("strIT: {0}, strITVer: {1}", strIT, regVal));
                    // As for the Application Server: the install folder must exist and the version
                    // string have at least seven characters.
                    if (strIT != "" && Directory.Exists (strIT) && regVal.Length >= 7)
                    {
                        // An exact string match between the installed Version and the manifest
                        // VERSION decides the result.
                        if (regVal.IndexOf (".") < 0 || ReqVersion.IndexOf (".") < 0 || regVal != ReqVersion)
                            return false;
                        this.bIsInstalled = true;
                        return true;
                    }
                    return false;
                }
                else if (ReqProduct.ToUpper () == "INBATCH")
                {
                    // Delegates to CheckIBVer, which does a case-insensitive prefix match rather
                    // than the exact match used in the other branches.
                    if (CheckIBVer ( ReqVersion ) == true)
                        this.bIsInstalled = true;
                    else
                        return false;
                    return true;
                }
            }
            catch (System.SystemException Ex)
            {
                MessageBox.Show(m_logMessages.ToString() + " Reason: " + Ex.Message);
                return false;
            }
            // Reached when no branch returned, including a PRODUCT value none of the branches
            // names. bIsInstalled stays false in that case, so the keyword cases that need it
            // queue nothing.
            return true;
        }
        #endregion

        #region InBatch_Version_Check
        /// <summary>
        /// Finds the installed DisplayVersion for the required version and reports whether its
        /// leading characters match ReqVer.
        /// </summary>
        public bool CheckIBVer(string ReqVer)
        {
            bool retVal = false;
            string regPathA = "", regPathB = "";
            string regVal = "";
            // Uses the same short-version rule as CheckITWASVersion; for example, "9.0.100" gives
            // "9.0.1". Only the first listed version fills both keys, A and B.
            if (ReqVer.Substring (0, ReqVer.LastIndexOf (".") + 2) == "8.1.1")
            {
                regPathA = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InBatchClientsV80_DeInstall";
                regPathB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InBatchSrvV80_DeInstall";
            }
            else if (ReqVer.Substring (0, ReqVer.LastIndexOf (".") + 2) == "9.0.0")
                regPathB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6BCAEBC8-F75A-4CF7-92E7-6CC7E6B9C117}";
            else if (ReqVer.Substring (0, ReqVer.LastIndexOf (".") + 2) == "9.0.1")
                regPathB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5BD3FC58-64AE-4797-9AD3-3CBD168B8E6D}";
            else if (ReqVer.Substring (0, ReqVer.LastIndexOf (".") + 2) == "9.0.2")
                regPathB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D419DAD5-3462-4A81-9EFA-C5E75F1409B1}";
            else if (ReqVer.Substring (0, ReqVer.LastIndexOf (".") + 2) == "9.5.0")
                regPathB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A65AEAF3-FC63-45E3-9738-1005701CABE0}";
            // Key B is preferred, and key A is read only when B yields nothing. With no listed
            // version both paths stay empty.
            if (GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, regPathB, "DisplayVersion" ) != "")
                regVal = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, regPathB, "DisplayVersion" );
            else if (GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, regPathA, "DisplayVersion" ) != "")
                regVal = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, regPathA, "DisplayVersion" );
            if (regVal != "")
            {
                // A shorter installed string cannot match, and this check also keeps Substring
                // from throwing.
                if (regVal.Length >= ReqVer.Length)
                {
                    if (String.Compare(ReqVer, regVal.Substring ( 0, ReqVer.Length ),true) == 0)
                        retVal = true;
                }
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// Runs the pre-install steps in a fixed order: the manifest exists, the product check
        /// passes, the manifest parse completes (it may wait on processes), no earlier install is
        /// found, and the licence is accepted; then the UI is prepared. Each failure shows a
        /// message, clears m_ShowCancelMessage and closes the form.
        /// </summary>
        private void frmMain_Load(object sender, System.EventArgs e)
        {
            // Backup folder under the Windows directory; the update GUID is appended below to
            // detect an earlier install.
            string backupLocation = System.Environment.GetEnvironmentVariable ( "windir" ) + @"\$IxvotoUpdates$\";
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\" + @"UpdateInstall.XML"))
            {
                bool retVal = CheckITWASVersion (System.Windows.Forms.Application.StartupPath + "\\" + @"UpdateInstall.XML");

                if (retVal == true)
                {
                    // ReadXMLFile returns false only for an empty document or a non-ROOT first
                    // node. With a usable file it always returns true and signals an unusable
                    // queue by disabling Install instead.
                    if (ReadXMLFile (System.Windows.Forms.Application.StartupPath + "\\" + @"UpdateInstall.XML") == true)
                    {
                        // Set by the LFSECCOMMON case when the user cancels while processes still
                        // hold the file.
                        if (!m_HotfixBinaryUsingProcessFound)
                        {
                            string FolderGUID = backupLocation + m_UpdateDetail.GUID;
                            // A folder named by the GUID under the backup location is taken as
                            // proof that the update is already installed.
                            if (!Directory.Exists ( FolderGUID ))
                            {
                                this.Text = m_Title;
                                // The licence window shows the README text; any result other than
                                // OK closes the form without the cancel prompt.
                                frmLicense win = new frmLicense ( m_ReadME );
                                win.Text = m_Title;
                                win.ShowDialog ();
                                if (win.DialogResult != System.Windows.Forms.DialogResult.OK)
                                {
                                    m_ShowCancelMessage = false;
                                    this.Close ();
                                }
                                win.Close ();
                                win.Dispose ();
                                win = null;
                                if (backupLocation != "")
                                    m_BackupLocation = backupLocation;
                                else
                                    m_BackupLocation = @"C:\Windows\$IxvotoUpdates$\";
                                // View Updates stays enabled if the control panel executable
                                // exists in either the backup folder or the startup folder.
                                if (!File.Exists ( m_BackupLocation + this.m_ControlPanelFile ) && !File.Exists ( Application.StartupPath + this.m_ControlPanelFile ))
                                    this.btnViewUpdates.Enabled = false;
                                arrColorSyntaxPre = new ArrayList ();
                                arrColorSyntaxLog = new ArrayList ();
                                // Each rule reads "match text|colour|flag|flag|flag", and the
                                // three TRUE/FALSE flags are interpreted by
                                // CommonOperation.ColorTextBoxEx.
                                arrColorSyntaxLog.Add ( "===|GREEN|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Execute Command:|BLUE|FALSE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Copy File:|BLUE|FALSE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Install File using GacUtil:|BLUE|FALSE|FALSE|TRUE" ); 
                                arrColorSyntaxLog.Add ( "to folder|GREEN|FALSE|FALSE|FALSE" );
                                arrColorSyntaxLog.Add ( "copied successfully to folder|GREEN|FALSE|FALSE|FALSE" );
                                arrColorSyntaxLog.Add ( "Backup Failed|RED|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Install Failed|RED|FALSE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Log:|BLUE|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Backup Warning|BLUE|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Install Warning|BLUE|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Backup Successful:|BLUE|FALSE|FALSE|TRUE" ); 
                                arrColorSyntaxLog.Add ( "Install Successful:|BLUE|FALSE|FALSE|TRUE" ); 
                                arrColorSyntaxLog.Add ( "Copy File:|BLUE|FALSE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "RED**|RED|TRUE|TRUE|TRUE" );
                                arrColorSyntaxLog.Add ( "BLUE**|BLUE|TRUE|TRUE|TRUE" );
                                arrColorSyntaxLog.Add ( "Preview of update|GREEN|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Install updates|GREEN|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Backup files|GREEN|TRUE|FALSE|TRUE" );
                                arrColorSyntaxLog.Add ( "Warning:|BLUE|FALSE|FALSE|TRUE" );
                                // Rules for the prerequisites' "*" and "#" markers, applied after
                                // the log rules.
                                arrColorSyntaxPre.Add ( "*|RED|TRUE|TRUE|TRUE" );
                                arrColorSyntaxPre.Add ( "#|GRAY|TRUE|TRUE|TRUE" );
                                arrColorSyntaxLog.AddRange ( arrColorSyntaxPre );
                                // Colours the prerequisites box, which by now holds the
                                // PREREQUISITES text plus any generated warnings.
                                CommonOperation.ColorTextBoxEx ( ref arrColorSyntaxLog, ref txtPreReq );			
                            }
                            else
                            {
                                // An existing GUID folder blocks reinstalling, and the user is
                                // sent to the control panel instead.
                                MessageBox.Show ( m_updateName+" is already installed on this system." , "Update Install Utility", MessageBoxButtons.OK, MessageBoxIcon.Error );
                                this.m_ShowCancelMessage = false;
                                this.Close ();
                                try
                                {
                                    // The control panel is started from the same windir-based
                                    // folder in which the check found the update.
                                    m_BackupLocation = backupLocation;
                                    if (File.Exists ( m_BackupLocation + this.m_ControlPanelFile ))
                                    {
                                        System.Diagnostics.Process controlPanelProc = new System.Diagnostics.Process ();
                                        controlPanelProc.StartInfo.FileName = m_BackupLocation + this.m_ControlPanelFile;
                                        controlPanelProc.Start ();
                                    }
                                    else
                                    {
                                        MessageBox.Show ( "File " + m_BackupLocation + this.m_ControlPanelFile + "does not exist!" );
                                    }
                                }
                                catch (System.SystemException Ex)
                                {
                                    MessageBox.Show ( Ex.Message );
                                }
                            }
                        }
                        else
                        {
                            // Reached when the user chose Cancel while processes were holding a
                            // file to be replaced.
                            MessageBox.Show ( "Installation was interrupted prematurely. To complete the installation at another time, please run Setup again.", "Update Install Utility", MessageBoxButtons.OK, MessageBoxIcon.Information );
                            this.m_ShowCancelMessage = false;
                            this.Close ();
                        }
                    }
                }
                else
                {
                    // Built from ReqProduct and ReqVersion as read by CheckITWASVersion; either
                    // can be empty if the manifest lacked it.
                    MessageBox.Show ( ReqProduct +" "+ ReqVersion + " is not installed on this system, installation cannot proceed.", "Update Install Utility", MessageBoxButtons.OK, MessageBoxIcon.Error );
                    this.m_ShowCancelMessage = false;
                    this.Close ();
                }
            }
            else
            {
                // The manifest must sit in the startup folder under exactly this name.
                MessageBox.Show ( "Cannot find the UpdateInstall.XML file, installation cannot proceed.", "Update Install Utility", MessageBoxButtons.OK, MessageBoxIcon.Error );
                this.m_ShowCancelMessage = false;
                this.Close ();
            }
        }

        #region XML_data_from_UpdateList.xml
        /// <summary>
        /// Looks in UpdateList.xml under the backup location for an UPDATE element whose GUID
        /// attribute equals GUID, compared case-sensitively. When RemoveNode is true it deletes
        /// that element and saves the file. XmlDocument.Load throws for a missing file, and nothing
        /// here catches it.
        /// </summary>
        private bool FindEntryInUpdateList(string GUID,bool RemoveNode)
        {
            XmlDocument doc = new XmlDocument ();
            doc.Load ( m_BackupLocation + @"\UpdateList.xml" );
            // SelectSingleNode uses XPath, which is case-sensitive, so the root must be named ROOT
            // in upper case, unlike the ToUpper checks used elsewhere.
            XmlNode parentNode = doc.SelectSingleNode ( "ROOT" );
            if (parentNode == null)
                return false;
            bool bFound = false;
            XmlNode tmpNode = null;
            foreach (XmlNode node in parentNode.ChildNodes)
            {
                if (node.Name.ToUpper () == "UPDATE" && node.Attributes.Count > 0)
                {
                    XmlAttribute tmpAttr = node.Attributes["GUID"];
                    if (tmpAttr != null)
                    {
                        if (tmpAttr.Value == GUID)
                        {
                            if (RemoveNode)
                                tmpNode = node;
                            bFound = true;
                            // Stops at the first match, so one call removes at most one entry even
                            // if the GUID appears more than once.
                            break;
                        }
                    }
                }
            }
            if (bFound)
            {
                if (RemoveNode)
                {
                    // RemoveAll clears the element's children and attributes before the element is
                    // detached from ROOT.
                    tmpNode.RemoveAll ();
                    parentNode.RemoveChild ( tmpNode );
                    doc.Save ( m_BackupLocation + "\\" + @"UpdateList.xml" );
                }            
            }
            return bFound;
        }

        /// <summary>
        /// Builds one UpdateDetails per UPDATE element of UpdateList.xml and returns an empty list
        /// when the file or ROOT is absent. Missing fields keep the UpdateDetails defaults, and
        /// unknown child elements are ignored.
        /// </summary>
        private ArrayList FindUpdateDetails()
        {
            ArrayList arrUpdateDetails = new ArrayList ();
            if (!File.Exists ( m_BackupLocation + "\\" + @"UpdateList.xml" ))
                return arrUpdateDetails;
            XmlDocument doc = new XmlDocument ();
            doc.Load ( m_BackupLocation + @"\UpdateList.xml" );
            XmlNode parentNode = doc.SelectSingleNode ( "ROOT" );
            if (parentNode == null)
                return arrUpdateDetails;
            foreach (XmlNode node in parentNode.ChildNodes)
            {
                // Element names are compared case-insensitively; elements with any other name are
                // skipped.
                if (node.Name.ToUpper () == "UPDATE")
                {
                    UpdateDetails tmpData = new UpdateDetails ();
                    if (node.Attributes.Count > 0)
                    {
                        XmlAttribute tmpAttr = node.Attributes["GUID"];
                        if (tmpAttr != null)
                            tmpData.GUID = tmpAttr.Value;
                    }
                    foreach (XmlNode tmpNode in node.ChildNodes)
                    {
                        switch (tmpNode.Name.ToUpper ())
                        {
                            case "NAME":
                                if (tmpNode.InnerText != null)
                                    tmpData.Name = tmpNode.InnerText;
                                break;
                            case "PRODUCT":
                                if (tmpNode.InnerText != null)
                                    tmpData.Product = tmpNode.InnerText;
                                break;
                            case "VERSION":
                                if (tmpNode.InnerText != null)
                                    tmpData.Version = tmpNode.InnerText;
                                break;
                            case "INSTALLDATE":
                                if (tmpNode.InnerText != null)
                                    tmpData.InstallDate = tmpNode.InnerText;
                                break;
                        }
                    }
                    arrUpdateDetails.Add ( tmpData );
                }
            }
            return arrUpdateDetails;
        }
        #endregion

        #region Read_XML_file_for_update_list
        /// <summary>
        /// Second pass over the manifest. It fills m_UpdateDetail, the title, the prerequisites and
        /// the licence text, and turns every FILE element into queued commands through
        /// FindActualInstallLocation, gathering warnings in sbMSGBInfo. It then enables Install
        /// from the keyword flags and the queue size.
        /// </summary>
        private bool ReadXMLFile(string fileName)
        {
            StringBuilder sbMSGBInfo = new StringBuilder ();
            XmlDocument doc = new XmlDocument ();
            doc.Load ( fileName );
            if (doc.ChildNodes.Count == 0)
                return false;
            if (doc.ChildNodes[0].Name.ToUpper () != "ROOT")
                return false;
            // A new queue is created on each call, so commands are never duplicated; the keyword
            // flags are fields, though, and are not reset here.
            m_arrCommands = new ArrayList ();
            foreach (XmlNode node in doc.ChildNodes[0].ChildNodes)
            {
                switch (node.Name.ToUpper ())
                {
                    case "NUMBER":
                        if (node.InnerText != null)
                        {
                            // For example, NUMBER "HF1234" makes the title "Updates Install
                            // Utility (HF1234)", which the licence and log windows later reuse.
                            m_Title += " (" + node.InnerText + ")";
                            m_updateName = node.InnerText;
                            m_UpdateDetail.Name = node.InnerText;
                        }
                        break;
                    case "PRODUCT":
                        if (node.InnerText != null)
                            m_UpdateDetail.Product = node.InnerText;
                        break;
                    case "VERSION":
                        if (node.InnerText != null)
                            m_UpdateDetail.Version = node.InnerText;
                        break;
                    case "GUID":
                        if (node.InnerText != null)
                            m_UpdateDetail.GUID = node.InnerText;
                        else
                            m_UpdateDetail.GUID = System.Guid.NewGuid ().ToString ();
                        break;
                    case "PREREQUISITES":
                        if (node.InnerText != null)
                            this.txtPreReq.Text = node.InnerText;
                        break;
                    case "README":
                        if (node.InnerText != null)
                            m_ReadME = node.InnerText;
                        break;
                    case "FILE":
                        // The COMMAND attribute holds the keyword plus an optional subfolder, such
                        // as "GAC_MSIL\Sub". NAME is used only by COMMAND-type entries, and the
                        // element text is the file name.
                        string strFileName = "";
                        string strInstallLocation = "";
                        string strCommandName = "";
                        foreach (XmlAttribute attr in node.Attributes)
                        {
                            // Attribute names are compared case-insensitively, and a later
                            // duplicate overwrites an earlier one.
                            if (attr.Name.ToUpper () == "COMMAND")
                                strInstallLocation = attr.InnerText;
                            else if (attr.Name.ToUpper () == "NAME")
                                strCommandName = attr.InnerText;
                        }
                        if (node.NodeType == XmlNodeType.CDATA)
                        {
                            if (node.Value != null)
                                strFileName = node.Value;
                        }
                        else
                        {
                            if (node.InnerText != null)
                                strFileName = node.InnerText;
                        }
                        // Resolving a location may show dialogs and block while it waits for
                        // processes to close.
                        FindActualInstallLocation ( strFileName, strInstallLocation, strCommandName, ref sbMSGBInfo );
                        break;
                }
            }
            if (sbMSGBInfo.Length > 0)
            {
                // A separator line divides the manifest prerequisites from the generated warnings.
                this.txtPreReq.Text += "\r\n============================================================================================\r\n";
                this.txtPreReq.Text += sbMSGBInfo.ToString ();
            }
            bool tmpRetVal = true;
            // Only the first set flag is checked, in the order shown. Those update kinds need
            // their location found and at least one queued command; any other update needs only
            // one queued command.
            if (m_IsThisInBatchUpdate)
            {
                if (m_bInBatchFound == false || m_arrCommands.Count == 0)
                    tmpRetVal = false;
            }
            else if (m_IsThisIABatch8Update)
            {
                if (m_bIABatch8Found == false || m_arrCommands.Count == 0)
                    tmpRetVal = false;
            }
			else if (m_LFSECCommonUpdate)
			{
				if (m_LFSECCommonReqFound == false || m_arrCommands.Count == 0)
					tmpRetVal = false;
			}
            else if (m_arrCommands.Count == 0)
                tmpRetVal = false;
			this.btnInstall.Enabled = tmpRetVal;
            // Returns true even when Install is disabled, so frmMain_Load still goes on to the
            // licence.
            return true;
        }

        /// <summary>
        /// Splits the COMMAND attribute at its first backslash into a keyword and a subfolder that
        /// keeps its leading backslash; for example, "GAC\Sub\x" gives "GAC" and "\Sub\x". With no
        /// backslash, or one at position 0, the whole string becomes the keyword with an empty
        /// subfolder. A keyword that matches no case queues nothing.
        /// </summary>
        private void FindActualInstallLocation(string strFile, string strInstallLocation, string strCommandName, ref StringBuilder sb)
        {
            int keywordLength = 0;
            string parentFolder = "";
            string childFolder = "";
            keywordLength = strInstallLocation.IndexOf ( @"\" );
            if (keywordLength > 0)
            {
                parentFolder = strInstallLocation.Substring ( 0, keywordLength );
                childFolder = strInstallLocation.Substring ( keywordLength );
            }
            else
                parentFolder = strInstallLocation;
            GetInstallKeywordLocation ( parentFolder, childFolder, strFile, strCommandName, ref sb );
        }
        #endregion

        #region Get_Location_for_keyword
        /// <summary>
        /// Returns one "Process Name:" line for each module, across all running processes, whose
        /// lower-cased path ends in the file ModuleName. A process appears once per matching
        /// module, and an empty string means no process has the file loaded.
        /// </summary>
        string ModuleLoaded(string ModuleName)
        {
            StringBuilder records = new StringBuilder();

            // Get all current processes
            Process[] processs = Process.GetProcesses();
            
            // convert to lower and set as search param.
            string searchPath = ModuleName.ToLower();

            try
            {
                foreach (Process process in processs)
                {
                    // load all module handles of current process into array
                    IntPtr[] modulePointers = new IntPtr[1024];
                    // The array is pinned so its address stays fixed while native code writes
                    // handles into it; the pin is released after each process.
                    GCHandle gch = GCHandle.Alloc(modulePointers, GCHandleType.Pinned);
                    IntPtr pModules = gch.AddrOfPinnedObject ();

                    // Buffer size in bytes: 1024 handles times the pointer size, which is 8192
                    // bytes in a 64-bit process.
                    uint bytesNeeded = (uint)(Marshal.SizeOf(typeof(IntPtr)) * (modulePointers.Length));
                    uint bytesNeededCopy = 0;
                    try
                    {
                        // Process.Handle throws for processes that cannot be opened; the inner
                        // catch skips such a process and the loop continues.
                        if (EnumProcessModules(process.Handle, pModules, bytesNeeded, out bytesNeededCopy) == 1)
                        {
                            // lpcbNeeded is in bytes, so dividing by the pointer size gives the
                            // handle count; for example, 640 bytes with 8-byte pointers is 80
                            // modules.
                            int count = (int)(bytesNeededCopy / Marshal.SizeOf(typeof(IntPtr)));
                            for (int i = 0; i < count; i++)
                            {
                                StringBuilder ModPath = new StringBuilder(1024);
                                // The return value is ignored; a failed call leaves ModPath empty,
                                // which a non-empty pattern cannot match.
                                GetModuleFileNameEx(process.Handle, modulePointers[i], ModPath, 
                                                                             ModPath.Capacity );
                                // The lower-cased module path must end in a backslash and the
                                // file name, taken as plain text.
                                Match matchObj = Regex.Match( ModPath.ToString().ToLower(), @"\\" + Regex.Escape(searchPath) + "$" );
                                if( matchObj.Success )
                                    records.Append ( "Process Name:\t" + process.ProcessName + Environment.NewLine );

                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // the modules of some processes cannot be enumerated
                        System.Console.WriteLine(ex.ToString());
                    }
                    // free up our pinned
                    // GC allocated handle
                    // or we will have a memory leak
                    gch.Free();
                    // and the process's own handle
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                // most likely an access denied exception.
                System.Console.WriteLine(ex.ToString());
            }


            // The joined lines are shown as-is in the Retry prompt of the LFSECCOMMON case.
            return records.ToString();
        }

        // paramter 1 : keyword (INTOUCH_INSTALL)
        // parameter 2 : subfolder (\Redist)
        // parameter 3 : file name
        // parameter 4 : command name
        // parameter 5 : to retrieve the value of warning info
        private void GetInstallKeywordLocation(string strKeyWord, string strInstallPath, string fileName, string strCommandName, ref StringBuilder sb)
        {
            // Resolves the keyword to a folder in strTempLoc and sets bFileFound, and the shared
            // tail then queues one command for that folder. COMMAND, GACUTIL and
            // FILEREPOSITORY_GALAXY queue their own commands and leave bFileFound false. An
            // unknown keyword queues nothing and writes no warning.
            string strTempLoc = "";
            bool bFileFound = false;
            switch (strKeyWord)
            {
                // Queued with type COMMAND and no target folder; the file is taken from the
                // startup folder.
                case "COMMAND":
                    clsCommands ObjectCommand = new clsCommands ();
                    ObjectCommand.m_CommandType = "COMMAND";
                    ObjectCommand.m_FileName = fileName;
                    ObjectCommand.m_NewFilePath = Application.StartupPath + @"\";
                    ObjectCommand.m_CommandName = strCommandName;
                    m_arrCommands.Add ( ObjectCommand );
                    break;
                case "INTOUCH_INSTALL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\InTouch\Installation", "InstallPath" );
                    // Target is the install path from the registry; a missing value or folder adds
                    // a warning and queues nothing.
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: InTouch is not installed on this system.  '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else
                        bFileFound = true;
                    break;
                case "COMMONFILES_INSTALL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA", "CommonPath" );
                    // A found common folder counts only when bIsInstalled is true; otherwise
                    // nothing is queued and no warning is written.
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Cannot find common files folder.  '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else if ( bIsInstalled )
                        bFileFound = true;
                    break;
                case "WAS_INSTALL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA\Framework", "RootPath" );
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Galleto Application Server is not installed on this system.  '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else
                        bFileFound = true;
                    break;
                case "WIS_3_1_PORTAL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\SuiteVoyager\PortalInfo", "PortalRootFolder" );
                    string strPortalVer = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\SuiteVoyager\", "Version" );
                    // Both the folder and this exact Version string are required.
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ) || strPortalVer != "3.1.000")
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Galleto Information Server 3.1 Portal is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else
                    {
                        // The suffix is appended to the root without a separator; for example,
                        // root "C:\Portal" yields "C:\Portal_library\bin".
                        if (Directory.Exists ( strTempLoc ))
                            strTempLoc = strTempLoc + "_library" + @"\bin";
                        bFileFound = true;
                    }
                    break;
                case "WIS_4SP1_PORTAL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\SuiteVoyager\PortalInfo", "PortalRootFolder" );
                    strPortalVer = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\SuiteVoyager\", "Version" );
                    // Same as the previous case, but with a different required Version string.
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ) || strPortalVer != "4.0.100")
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Galleto Information Server 4.0 SP1 Portal is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else
                    {
                        if (Directory.Exists ( strTempLoc ))
                            strTempLoc = strTempLoc + "_library" + @"\bin";
                        bFileFound = true;
                    }
                    break;
                case "InSQL_INSTALL":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA\Historian\Setup", "InstallPath" );
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Galleto Historian Server is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                    }
                    else
                        bFileFound = true;
                    break;
                case "LFSECCOMMON":
					// Marked before any check, so ReadXMLFile applies the LFSECCOMMON rule even
					// when the file is not found.
					m_LFSECCommonUpdate = true;
					strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA", "CommonPath" );
					strTempFile = Path.Combine(strTempLoc, fileName);
					// The file must already exist in the common folder; only replacing a file that
					// is present is handled.
					if (strTempLoc == "" || !Directory.Exists(strTempLoc) || !File.Exists(strTempFile))
					{
						bFileFound = false;
						sb.Append("Warning:Required product is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n");
					}
					else
					{
                        string infoMessage = null;
                        // Scans loaded modules for the file name. If none hold it, the entry is
                        // marked found and the loop exits; otherwise the holding processes are
                        // listed, and the scan repeats while the user clicks Retry.
                        do
                        {
                            fileFullName = fileName.ToLower();
                            infoMessage = ModuleLoaded(fileFullName);
                            if (infoMessage == String.Empty)
                            {
                                bFileFound = true;
						        m_LFSECCommonReqFound = true;
                                break;
                            }
                        }
                        while (DialogResult.Retry == MessageBox.Show ("Please close the following processes, then click Retry to continue the installation, or click Cancel to quit.\n\n" + infoMessage, "Update Install Utility", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information));
                        // Reached after Cancel; the flag set here makes frmMain_Load abort the
                        // run.
                        if (!m_LFSECCommonReqFound)
                        {
                            bFileFound = false;
                            m_HotfixBinaryUsingProcessFound = true;
                        }
					}
                    break;
                case "INBATCH_INSTALL":
                    // Set first, so the Install check in ReadXMLFile applies even when no folder
                    // is found.
                    m_IsThisInBatchUpdate = true;
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galleto\InBatch\InBatchServer", "InstallPath" );
                    // Fallback location taken from the DK_HOME system environment value under
                    // ControlSet001.
                    string strTempLoc2 = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SYSTEM\ControlSet001\Control\Session Manager\Environment", "DK_HOME" ); 
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        if (strTempLoc2 == "" || !Directory.Exists ( strTempLoc2 ))
                        {
                            bFileFound = false;
                            sb.Append ( "Warning: InBatch is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                            // This break leaves the switch, so the shared tail below is skipped.
                            break;
                        }
                    }
                    // DK_HOME is used only when the primary folder is missing and DK_HOME exists;
                    // otherwise the primary path is kept.
                    if (!Directory.Exists ( strTempLoc ) && Directory.Exists ( strTempLoc2 ))
                        strTempLoc = strTempLoc2 ;
                    bFileFound = true;
                    m_bInBatchFound = true;
                    break;
                case "IABATCH_8_INSTALL":
                    m_IsThisIABatch8Update = true;
                    // A fixed drive path rather than a registry value; files go to its Bin
                    // subfolder.
                    strTempLoc = "D:\\IASeriesBatch";
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: IABatch is not installed on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                        break;
                    }
                    strTempLoc +=  "\\Bin";
                    bFileFound = true;
                    m_bIABatch8Found = true;
                    break;
                case "FILEREPOSITORY_GALAXY":
                    strTempLoc = GetRegistryValue ( Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ArchestrA\Framework", "FileRepository" );
                    if (strTempLoc == "" || !Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Galleto Application Server File Repository folder is not available on this system. '" + fileName + "' will not be installed on this system.\r\n" );
                        break;
                    }
                    // Queues one command per subfolder of the repository, each with the manifest
                    // subfolder appended and a single trailing backslash; for example,
                    // "R:\Repo\G1" and "\Bin" give "R:\Repo\G1\Bin\". An empty repository queues
                    // nothing and warns nothing.
                    string[] strArrFolder = Directory.GetDirectories ( strTempLoc );
                    foreach (string tmpFolder in strArrFolder)
                    {
                        clsCommands ObjectCommand1 = new clsCommands ();
                        ObjectCommand1.m_OldFilePath = tmpFolder + strInstallPath;
                        if (!ObjectCommand1.m_OldFilePath.EndsWith ( "\\" ))
                            ObjectCommand1.m_OldFilePath += "\\";
                        if (ObjectCommand1.m_OldFilePath.EndsWith ( "\\\\" ))
                            ObjectCommand1.m_OldFilePath = ObjectCommand1.m_OldFilePath.Substring ( 0, ObjectCommand1.m_OldFilePath.Length - 1 );
                        ObjectCommand1.m_FileName = fileName;
                        ObjectCommand1.m_NewFilePath = Application.StartupPath + @"\";
                        m_arrCommands.Add ( ObjectCommand1 );
                    }
                    break;
                case "GAC_MSIL":
                    // The System folder path is upper-cased so the Replace call can find SYSTEM32;
                    // for example, "C:\WINDOWS\SYSTEM32" becomes "C:\WINDOWS\ASSEMBLY\GAC_MSIL\".
                    strTempLoc = Environment.GetFolderPath ( Environment.SpecialFolder.System ).ToUpper ();
                    strTempLoc = strTempLoc.Replace ( "SYSTEM32", @"ASSEMBLY\GAC_MSIL\" );
                    if (!Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Cannot find the destination folder: '" + strTempLoc + "'.  '" + fileName + "' will not be installed on this system.\r\n" );
                        break;
                    }
                    bFileFound = true;
                    break;
                case "GAC":
                    strTempLoc = Environment.GetFolderPath ( Environment.SpecialFolder.System ).ToUpper ();
                    // Same replacement, targeting the GAC folder.
                    strTempLoc = strTempLoc.Replace ( "SYSTEM32", @"ASSEMBLY\GAC\" );
                    if (!Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Cannot find the destination folder: '" + strTempLoc + "'.  '" + fileName + "' will not be installed on this system.\r\n" );
                        break;
                    }
                    // Like COMMONFILES_INSTALL this requires bIsInstalled, which GAC_MSIL does
                    // not.
                    if ( bIsInstalled )
                        bFileFound = true;
                    break;
                case "GAC32":
                    strTempLoc = Environment.GetFolderPath ( Environment.SpecialFolder.System ).ToUpper ();
                    // Same replacement, targeting the GAC_32 folder.
                    strTempLoc = strTempLoc.Replace ( "SYSTEM32", @"ASSEMBLY\GAC_32\" );
                    if (!Directory.Exists ( strTempLoc ))
                    {
                        bFileFound = false;
                        sb.Append ( "Warning: Cannot find the destination folder: '" + strTempLoc + "'.  '" + fileName + "' will not be installed on this system.\r\n" );
                        break;
                    }
                    if ( bIsInstalled )
                        bFileFound = true;
                    break;
                case "GACUTIL":
                    clsCommands objCommands = new clsCommands ();
                    objCommands.m_CommandType = "GACUTIL";
                    objCommands.m_FileName = fileName;
                    objCommands.m_NewFilePath = Application.StartupPath + @"\";
                    // Queued with type GACUTIL, only after a confirmed product match.
                    if (this.bIsInstalled)
                        m_arrCommands.Add ( objCommands );
                    break;
            }
            // Builds the target as strTempLoc with one trailing backslash plus the subfolder
            // without its leading backslash. For example, "C:\App" and "\Bin" give "C:\App\" and
            // "Bin", so "C:\App\Bin". An empty subfolder becomes "\", is trimmed back to "", and
            // gives "C:\App\".
            if (bFileFound == true)
            {
                clsCommands ObjectCommand = new clsCommands ();
                if (!strTempLoc.EndsWith ( "\\" ))
                    strTempLoc += "\\";
                // A location already ending in two backslashes loses one; for example, "D:\X\\"
                // becomes "D:\X\".
                if (strTempLoc.EndsWith ( "\\\\" ))
                    strTempLoc = strTempLoc.Substring ( 0, strTempLoc.Length - 1 );
                if (!strInstallPath.EndsWith ( "\\" ))
                    strInstallPath += "\\";
                if (!strInstallPath.EndsWith ( "\\\\" ))
                    strInstallPath = strInstallPath.Substring ( 0, strInstallPath.Length - 1 );
                if (strInstallPath.StartsWith ( "\\" ))
                    strInstallPath = strInstallPath.Substring ( 1 );
                ObjectCommand.m_OldFilePath = strTempLoc + strInstallPath;
                ObjectCommand.m_FileName = fileName;
                ObjectCommand.m_NewFilePath = Application.StartupPath + @"\";
                m_arrCommands.Add ( ObjectCommand );
            }
        }
        
        /// <summary>
        /// Opens the subkey read-only and returns the named value as text, or "" when the key is
        /// missing or the value is absent. The key is closed after reading, and non-string values
        /// are converted with ToString.
        /// </summary>
        private string GetRegistryValue(Microsoft.Win32.RegistryKey registryRoot,string registryKey,string registryValue)
        {
            string tempStr = "";
            Microsoft.Win32.RegistryKey tmpKey  = registryRoot.OpenSubKey ( registryKey ); 
            if (tmpKey != null)
            {
                tempStr = tmpKey.GetValue ( registryValue, "" ).ToString ();
                tmpKey.Close ();
            }
            return tempStr;
        }
        #endregion

        /// <summary>
        /// Passes the queue, backup location and update details to frmInstallLog and waits for its
        /// window. The flag is cleared first, so the main form then closes without the cancel
        /// prompt.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            this.m_ShowCancelMessage = false;
            frmInstallLog frmLog = new frmInstallLog ();
            frmLog.Text = m_Title;
            frmLog.SetData ( ref this.m_arrCommands, m_BackupLocation, ref m_UpdateDetail );
            frmLog.ShowDialog ();
            this.Close ();
        }

        /// <summary>
        /// Creates or overwrites the file at path, or appends to it when Append is true, using
        /// StreamWriter's default encoding.
        /// </summary>
        private void WriteToFile(string path, string contents, bool Append)
        {
            StreamWriter writer = new StreamWriter ( path,Append );
            writer.Write ( contents );
            writer.Close ();
        }
        /// <summary>
        /// Wraps the text in double quotes; for example, C:\A B becomes "C:\A B".
        /// </summary>
        private string DoubleQuoteStr(string str)
        {
            return "\"" + str + "\"";
        }

        #region File information for log file
        /// <summary>
        /// Builds one tab-separated log line ending in CRLF: file version, last write time, size in
        /// whole kilobytes and product version. Empty version strings are written as placeholders.
        /// </summary>
        private string GetFileInfo(string fileName)
        {
            string tmpStr = "";
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo ( fileName );
            FileInfo fileInformation = new FileInfo ( fileName );
            if (fileInfo.FileVersion == "")
                tmpStr += "NoFileVersion\t\t";
            else
                tmpStr += fileInfo.FileVersion + "\t\t";
            tmpStr += fileInformation.LastWriteTime.ToString () + "\t\t";
            // Integer division truncates: 2047 bytes gives "1 KB", and a file under 1024 bytes
            // gives "0 KB".
            tmpStr += ( fileInformation.Length / 1024 ).ToString () + " KB\t\t";
            if (fileInfo.ProductVersion == "")
                tmpStr += "NoProductVersion\r\n";
            else
                tmpStr += fileInfo.ProductVersion + "\r\n";
            return tmpStr;
        }
        #endregion

        /// <summary>
        /// Creates every missing folder along sPath one prefix at a time and returns false if any
        /// creation throws. For example, "C:\A\B" gets a trailing backslash, then "C:", "C:\A" and
        /// "C:\A\B" are checked in turn.
        /// </summary>
        public bool mkDirs(string sPath)
        {
            if ( !sPath.EndsWith ( @"\" ))
            {
                sPath = string.Format ( @"{0}\" , sPath );
            }
            try 
            {
                int pos = sPath.IndexOf ( @"\" );
                // A path starting with a backslash has its first separator at 0, so the loop never
                // runs and true is returned.
                while ( pos > 0 )
                {
                    string folderName = sPath.Substring( 0, pos );
                    if ( !Directory.Exists( folderName ) )
                    {
                        Directory.CreateDirectory( folderName );
                    }
                    pos = sPath.IndexOf( @"\" , pos + 1 );
                }               
            }
            catch(Exception) 
            {
                return false;
            }
            return true;
        }

        private void btnViewUpdates_Click(object sender, System.EventArgs e)
        {
            // Launches only when CommonOperation.CopyControlPanelExe reports success for the
            // backup folder.
            if (CommonOperation.CopyControlPanelExe ( this.m_BackupLocation ))
            {
                System.Diagnostics.Process controlPanelProc = new System.Diagnostics.Process ();
                controlPanelProc.StartInfo.FileName = m_BackupLocation + this.m_ControlPanelFile;
                controlPanelProc.Start ();
            }
        }

        private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Confirmation is asked only for closes the user starts; any answer other than Yes
            // cancels the close.
            if (m_ShowCancelMessage)
            {
                DialogResult resConfirm = MessageBox.Show ( "Are you sure you want to cancel installing updates?", "Updates Install Utility", MessageBoxButtons.YesNo );
                if (resConfirm != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
