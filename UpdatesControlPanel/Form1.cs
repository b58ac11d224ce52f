/*
 * Reads the list of installed updates from UpdateList.xml in a backup folder under the Windows
 * directory and shows them in a tree, grouped under nodes named "Product (Version)". When an
 * update is selected, its Details.XML is parsed into file records, and each record's recorded
 * versions and timestamp are compared with the file now on disk. ColorTextBoxEx then colors the
 * resulting text line by line, using rule strings built in Form1_Load. Uninstall works only from
 * the file list that selection stored on the node's UpdateDetails: it copies each backup over the
 * installed file, deletes the update's backup folder, removes its UpdateList.xml entry and drops
 * its tree node.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Updates_Install_Utility;

namespace Updates_Install_Utility
{
	/// <summary>
	/// Summary description for UpdateDetails.
	/// </summary>
	public class UpdateDetails
	{
		public UpdateDetails()
		{
		}

		/// <summary>
		/// Names the update's folder under the backup location and is matched exactly against the
		/// GUID attribute of UPDATE elements in UpdateList.xml.
		/// </summary>
		public string GUID = "";
		public string Name = "";
		public string Product = "";
		public string Version = "";
		public string InstallDate="";
		/// <summary>
		/// Stays null until treeView1_AfterSelect parses this update's Details.XML;
		/// btnUninstall_Click copies nothing while it is null.
		/// </summary>
		public System.Collections.ArrayList FileList = null;
	}

	/// <summary>
	/// Holds one File element of Details.XML: the Backup fields come from its BACKUP child and the
	/// Installed fields from its INSTALL child.
	/// </summary>
	public class UpdateFileDetails
	{
		public UpdateFileDetails()
		{

		}

		public string				 FileName					= "";
		public string				 BackupVersion				= "";
		public string				 BackupProductVersion		= "";
		public string				 BackupTimeStamp			= "";
		/// <summary>
		/// A folder relative to the update's GUID folder; btnUninstall_Click prepends that folder
		/// and appends FileName.
		/// </summary>
		public string				 BackupPath					= "";
		/// <summary>
		/// This recorded value and the other two Installed values are compared as exact strings
		/// with what GetFileDetails reads from the current file.
		/// </summary>
		public string				 InstalledVersion			= "";
		public string				 InstalledProductVersion	= "";
		public string				 InstalledTimeStamp			= "";
        /// <summary>
        /// A directory; the file name is appended to it, both when reading the current file and
        /// when restoring the backup.
        /// </summary>
        public string                InstalledPath              = "";
	}
}

namespace UpdatesControlPanel
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnUninstall;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.RichTextBox			txtDetails;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Filled by FindUpdateDetails in Form1_Load and read only by UpdateNodes.
		/// </summary>
		public System.Collections.ArrayList m_arrList = null;
        /// <summary>
        /// Coloring rules of the form "text|color|wholeLine|removeText|startsWith", built in
        /// Form1_Load and applied by ColorTextBoxEx after every change to txtDetails.
        /// </summary>
        private ArrayList arrColorSyntaxLog = null;

		/// <summary>
		/// Replaced in Form1_Load before any file is read, so every path is built from the folder
		/// chosen there.
		/// </summary>
		private string				m_BackupLocation = @"E:\MyTools\NewTools\Hotfix Install UtilityEx\SourceCode\AddtionalFiles\$GalletoUpdates$\";

		/// <summary>
		/// Set by UpdateNodes while nodes are being added, so that treeView1_AfterSelect ignores
		/// the selection events this can raise.
		/// </summary>
		public bool					m_IsDataLoading = false;

		public Form1()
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
            this.btnUninstall = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.txtDetails = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // btnUninstall
            // 
            this.btnUninstall.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnUninstall.Location = new System.Drawing.Point(808, 363);
            this.btnUninstall.Name = "btnUninstall";
            this.btnUninstall.Size = new System.Drawing.Size(112, 29);
            this.btnUninstall.TabIndex = 13;
            this.btnUninstall.Text = "&Uninstall update";
            this.btnUninstall.Click += new System.EventHandler(this.btnUninstall_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.SystemColors.Control;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Black;
            this.label2.Location = new System.Drawing.Point(344, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(87, 17);
            this.label2.TabIndex = 11;
            this.label2.Text = "Update details:";
            // 
            // treeView1
            // 
            this.treeView1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.treeView1.HideSelection = false;
            this.treeView1.ImageList = this.imageList1;
            this.treeView1.Location = new System.Drawing.Point(8, 24);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(328, 360);
            this.treeView1.TabIndex = 9;
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            // 
            // imageList1
            // 
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.SystemColors.Control;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(137, 17);
            this.label1.TabIndex = 8;
            this.label1.Text = "List of installed updates:";
            // 
            // txtDetails
            // 
            this.txtDetails.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtDetails.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtDetails.Location = new System.Drawing.Point(344, 24);
            this.txtDetails.Name = "txtDetails";
            this.txtDetails.Size = new System.Drawing.Size(576, 328);
            this.txtDetails.TabIndex = 15;
            this.txtDetails.Text = "";
            this.txtDetails.WordWrap = false;
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(928, 397);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.txtDetails);
            this.Controls.Add(this.btnUninstall);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updates Control Panel";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// All data loading happens in Form1_Load, once the form is created.
			Application.Run(new Form1());
		}

		/// <summary>
		/// The tree has three levels: the root, product nodes with no Tag, and update nodes whose
		/// Tag is an UpdateDetails; each level produces different text and a different button
		/// state.
		/// </summary>
		private void treeView1_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (m_IsDataLoading == true)
				return;

			txtDetails.Text = "";

			if(e.Node.Parent == null)
			{
				// This is the root node.. so no need to do anything.
				btnUninstall.Enabled	= false;
				return;
			}


			if (e.Node.Tag == null)
			{
				// This is the product name... 
				//	so write to details that we have to select proper update
				
				btnUninstall.Enabled = false;
				foreach (TreeNode nd in e.Node.Nodes)
				{
					// The cast holds because UpdateNodes puts only update nodes, each tagged with
					// an UpdateDetails, under a product node.
					UpdateDetails ud = (UpdateDetails)nd.Tag;
					txtDetails.Text += "Name = " + ud.Name + " (Installed on " + ud.InstallDate + ")" + "\r\n";
				}

				// Coloring runs only after all text is written, because it works on the finished
				// Lines array.
				ColorTextBoxEx(ref arrColorSyntaxLog, ref txtDetails);
				return;
			}

			UpdateDetails uDetails = (UpdateDetails)e.Node.Tag;

			txtDetails.Text += "Name = " + uDetails.Name + "\r\n";
			txtDetails.Text += "Install date = " + uDetails.InstallDate + "\r\n";
			txtDetails.Text += "GUID = " + uDetails.GUID + "\r\n";

			txtDetails.Text += "-------------------------------File details-------------------------------\r\n";
		
			// Builds the path <backup location>\<GUID>\Details.XML, which holds the per-file
			// records of this update.
			string fileName = m_BackupLocation + "\\" + uDetails.GUID + "\\" + "Details.XML";

			if (File.Exists(fileName) == true)
			{
				// Uninstall is enabled only when the details file exists, because it needs the
				// file list parsed below.
				btnUninstall.Enabled		= true;

				ArrayList arrList = FindFileUpdateDetails(fileName);
				// Stored on the node's Tag object so that btnUninstall_Click can restore exactly
				// these files.
				uDetails.FileList = arrList;

				foreach (UpdateFileDetails fDetails in arrList)
				{
					txtDetails.Text += "File name: " + fDetails.FileName + "\r\n";

					txtDetails.Text += "\tUpdate file details\r\n";
					txtDetails.Text += "\t\tVersion: " + fDetails.InstalledVersion + "\r\n";
					txtDetails.Text += "\t\tTimestamp: " + fDetails.InstalledTimeStamp + "\r\n";
					txtDetails.Text += "\t\tProduct version: " + fDetails.InstalledProductVersion + "\r\n";
					txtDetails.Text += "\t\tInstall location: " + fDetails.InstalledPath + "\r\n";

					txtDetails.Text += "\tBackup file details\r\n";
					txtDetails.Text += "\t\tVersion: " + fDetails.BackupVersion + "\r\n";
					txtDetails.Text += "\t\tTimestamp: " + fDetails.BackupTimeStamp + "\r\n";
					txtDetails.Text += "\t\tBackup location: " + fDetails.BackupPath + "\r\n";

					txtDetails.Text += "\tCurrent file details (Below is information of currently installed file)\r\n";
					
					string version = "";
					string productVersion = "";
					string TimeStamp = "";
					
					// A false result means the file is missing, so the version, product version
					// and timestamp are not read.
					bool bResult = GetFileDetails( fDetails.InstalledPath + "\\" + fDetails.FileName, ref version, ref productVersion, ref TimeStamp );

					if (bResult == false)
					{
						txtDetails.Text += "\t\tCannot find the file. File is not installed on the system\r\n";
					}
					else
					{
						// Any textual difference is reported as a conflict. The lines prefixed
						// "\t\t*" are found by the RED rule in Form1_Load, which also strips the
						// prefix.
						if (version != fDetails.InstalledVersion)
						{
							txtDetails.Text += "\t\t*\t\tVersion: " + version + " (Version conflict)\r\n";
						}
						else
						{
							txtDetails.Text += "\t\tVersion: " + version + "\r\n";
						}

						// The current value is LastWriteTimeUtc.ToString(), which follows the
						// current culture, so it matches only a timestamp recorded in that same
						// format.
						if (TimeStamp != fDetails.InstalledTimeStamp)
						{
							txtDetails.Text += "\t\t*\t\tTimestamp: " + TimeStamp + " (Timestamp conflict)\r\n";
						}
						else
						{
							txtDetails.Text += "\t\tTimestamp: " + TimeStamp + "\r\n";
						}

						if (productVersion != fDetails.InstalledProductVersion)
						{
							txtDetails.Text += "\t\t*\t\tProduct version: " + productVersion + " (Product version conflict)\r\n";
						}
						else
						{
							txtDetails.Text += "\t\tProduct version: " + productVersion + "\r\n";
						}
					}
				}
			}
			else
			{
				btnUninstall.Enabled = false;

				txtDetails.Text += "Cannot find the information." + "\r\n";
			}

			txtDetails.Text += "------------------------------------------------------------------------" + "\r\n";

			ColorTextBoxEx(ref arrColorSyntaxLog, ref txtDetails);
		}

		/// <summary>
		/// Returns false when the file does not exist; otherwise it fills the refs from the file's
		/// version resource and its last write time in UTC.
		/// </summary>
		private bool GetFileDetails(string fileName, ref string version, ref string productVersion, ref string timeStamp)
		{
			
			if (File.Exists(fileName) == false)
				return false;

			// Found file.. so get version details..

			FileVersionInfo fVersionInfo = FileVersionInfo.GetVersionInfo(fileName);

			FileInfo fInfo = new FileInfo(fileName);

			// A file with no version resource has no versions; they read "", as the install
			// utility records them.
			version			= fVersionInfo.FileVersion ?? "";
			timeStamp		= fInfo.LastWriteTimeUtc.ToString();
			productVersion	= fVersionInfo.ProductVersion ?? "";


			return true;
		}

		private void btnValidate_Click(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Works in two passes. The first only checks every install folder and backup file, and
		/// answering No there leaves everything untouched. The second pass copies the files. After
		/// that, the backup folder and the list entry are removed.
		/// </summary>
		private void btnUninstall_Click(object sender, System.EventArgs e)
		{
			if (MessageBox.Show(null, "Are sure want to uninstall this update?","Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				TreeNode nd = treeView1.SelectedNode;

				if (nd != null)
				{
					UpdateDetails UD = (UpdateDetails)nd.Tag;

					if (UD != null && UD.FileList != null)
					{
						// Relies on m_BackupLocation ending with a backslash, which Form1_Load
						// ensures.
						string updateLocation	= m_BackupLocation + UD.GUID + "\\";
						string updateFileLocation;
						string installLocation;

						foreach (UpdateFileDetails FD in UD.FileList)
						{
							updateFileLocation	= updateLocation + FD.BackupPath;
							installLocation		= FD.InstalledPath;

							if (Directory.Exists(installLocation) == false)
							{
								if (MessageBox.Show(null, "Cannot find the install location '" + installLocation + "' for file '" + FD.FileName + "'.\r\nDo you want to continue?","Uninstall Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Error ) == DialogResult.No)
									return;
							}

							if (File.Exists(updateFileLocation + "\\" + FD.FileName) == false)
							{
								if (MessageBox.Show(null, "Cannot find backup file '" + FD.FileName + "' at '" + updateFileLocation + "' location.\r\nDo you want to continue?","Uninstall Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
									return;
							}
						}


						foreach (UpdateFileDetails FD in UD.FileList)
						{
							updateFileLocation	= updateLocation	+ FD.BackupPath;
							installLocation		= FD.InstalledPath;

							// Both folders get a trailing backslash so that the file name can
							// simply be appended.
							if (updateFileLocation.EndsWith("\\") == false)
								updateFileLocation += "\\";

							if (installLocation.EndsWith("\\") == false)
								installLocation += "\\";

							try
							{
								// Overwrites the installed file with the backed-up copy.
								File.Copy(updateFileLocation + FD.FileName, installLocation + FD.FileName, true);
							}
							catch (Exception ee)
							{
								// Answering No stops here: files already copied stay restored, and
								// the backup folder and list entry are kept. Answering Yes goes on
								// to the next file.
								if (MessageBox.Show(null, "Error copy file from '" + updateFileLocation + FD.FileName + "' to '" + installLocation + FD.FileName + "'.\r\n" + ee.Message + "Do you want to continue?","Uninstall Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Error ) == DialogResult.No)
									return;
							}
						}

						// Remove entry
						if (Directory.Exists(updateLocation))
							Directory.Delete(updateLocation, true);

						// Deletes and saves this update's entry in UpdateList.xml, so it is not
						// listed again on the next start.
						FindEntryInUpdateList(UD.GUID, true);

						txtDetails.Text		= "";

						// The parent is taken before Remove, because a removed node no longer has
						// a parent.
						TreeNode ndParent	= nd.Parent;
						nd.Remove();
						
						// A product node left with no updates is removed too.
						if (ndParent.Nodes.Count <= 0)
							ndParent.Remove();

						MessageBox.Show(this, "Uninstall completed", "Uninstall updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
			}
		}

		/// <summary>
		/// Adds a root "Updates" node and, for each update, reuses or creates the product node
		/// "Product (Version)", then adds a child named after the update. For example, two updates
		/// whose Product is "P" and Version is "2" share the one node "P (2)".
		/// </summary>
		public void UpdateNodes()
		{
			m_IsDataLoading = true;

			treeView1.Nodes.Add("Updates");

			foreach (UpdateDetails uDetails in m_arrList)
			{
				TreeNode nd = FindNode(uDetails.Product + " (" + uDetails.Version + ")");

				if (nd == null)
				{
					nd = treeView1.Nodes[0].Nodes.Add(uDetails.Product + " (" + uDetails.Version + ")");
				}

				TreeNode childNode = nd.Nodes.Add(uDetails.Name);
				childNode.Tag = uDetails;
			}

			treeView1.ExpandAll();

			m_IsDataLoading = false;
		}

		/// <summary>
		/// Searches only the direct children of the first root node, compares without regard to
		/// case, and returns the first match or null.
		/// </summary>
		private TreeNode FindNode(string nodeText)
		{
			TreeNode rootNode = treeView1.Nodes[0];

			foreach (TreeNode Node in rootNode.Nodes)
			{
				if (Node.Text.ToUpper() == nodeText.ToUpper())
				{
					return Node;	// found the node
				}
			}
			return null;
		}

		/// <summary>
		/// Expects a root element named "Updates" whose File children carry a FileName attribute
		/// and hold BACKUP and INSTALL elements. Each of those has a folder path as its text and
		/// Version, TimeStamp and ProductVersion attributes. Child names are compared without
		/// regard to case.
		/// </summary>
		private ArrayList FindFileUpdateDetails(string fileName)
		{
			ArrayList arrList = new ArrayList();

			XmlDocument XD = new XmlDocument();
			// With no resolver, external resources such as DTDs or entities are not fetched while
			// loading.
			XD.XmlResolver = null;
			XD.Load(fileName);

			XmlNode Root = XD.SelectSingleNode("Updates");

			// A document whose root is not "Updates" gives an empty list, so no file details are
			// shown.
			if (Root == null)
				return arrList;

			foreach (XmlNode nd in Root.ChildNodes)
			{
				if (nd.Name.ToUpper() == "FILE")
				{
					// this is the file details..
					UpdateFileDetails fDetails = new UpdateFileDetails();

					if (nd.Attributes.Count > 0)
					{
						fDetails.FileName	= GetXMLAttribute(nd,"FileName");
					}

					foreach (XmlNode nd1 in nd.ChildNodes)
					{
						switch (nd1.Name.ToUpper())
						{
							case "BACKUP":
								if (nd1.InnerText != null)
								{
									fDetails.BackupPath = nd1.InnerText;
								}

								if (nd.Attributes.Count > 0)
								{
									fDetails.BackupVersion			= GetXMLAttribute(nd1,"Version");
									fDetails.BackupTimeStamp		= GetXMLAttribute(nd1,"TimeStamp");
									fDetails.BackupProductVersion	= GetXMLAttribute(nd1,"ProductVersion");
								}
								break;

							case "INSTALL":
								if (nd1.InnerText != null)
								{
									fDetails.InstalledPath = nd1.InnerText;
								}

								if (nd.Attributes.Count > 0)
								{
									fDetails.InstalledVersion			= GetXMLAttribute(nd1,"Version");
									fDetails.InstalledTimeStamp			= GetXMLAttribute(nd1,"TimeStamp");
									fDetails.InstalledProductVersion	= GetXMLAttribute(nd1,"ProductVersion");
								}
								break;
						}
					}

					// A File element with no recognized children is still added, with empty
					// fields.
					arrList.Add(fDetails);
				}
			}

			return arrList;
		}

		/// <summary>
		/// Returns the attribute's value, or "" when it is absent. Any exception also gives "", for
		/// example on a node whose Attributes is null.
		/// </summary>
		private string GetXMLAttribute(XmlNode xNode, string AttributeName)
		{
			try
			{
				XmlAttribute xAttribute = xNode.Attributes[AttributeName];

				if (xAttribute != null)
					return xAttribute.Value;

			}
			catch(Exception)
			{
			}

			return "";
		}

		/// <summary>
		/// Finds the first UPDATE element under ROOT whose GUID attribute equals the argument
		/// exactly, case included. When RemoveNode is true, it detaches that element and saves the
		/// file. It returns whether a match was found.
		/// </summary>
		private bool FindEntryInUpdateList(string GUID, bool RemoveNode)
		{
			XmlDocument XD = new XmlDocument();
			XD.XmlResolver = null;
			XD.Load(m_BackupLocation + "\\UpdateList.xml");

			XmlNode Root = XD.SelectSingleNode("ROOT");

			if (Root == null)
				return false;

			bool foundInfo = false;

			XmlNode NodeFound = null;

			foreach (XmlNode nd in Root.ChildNodes)
			{
				if (nd.Name.ToUpper() == "UPDATE")
				{
					if (nd.Attributes.Count > 0)
					{
						XmlAttribute xDetails = nd.Attributes["GUID"];
						if (xDetails != null && xDetails.Value == GUID)
						{
							if (RemoveNode == true)
							{
								// NodeFound is set only when removal is requested, and it is read
								// only in that same case.
								NodeFound = nd;
							}

							foundInfo = true;
							break;
						}
					}
				}
			}

			if (foundInfo == true)
			{
				// remove the entry..
				if (RemoveNode == true)
				{
				
					NodeFound.RemoveAll();
					Root.RemoveChild(NodeFound);

					// Saves the whole document back to the same file, without the removed entry.
					XD.Save(m_BackupLocation + "\\UpdateList.xml");
				}
			}
			return foundInfo;
	
		}

		/// <summary>
		/// Returns an empty list when UpdateList.xml or its ROOT element is missing. Each UPDATE
		/// element becomes one UpdateDetails, taking its GUID from an attribute and NAME, PRODUCT,
		/// VERSION and INSTALLDATE from child elements; any that are missing stay "".
		/// </summary>
		private ArrayList FindUpdateDetails()
		{
			ArrayList arrList = new ArrayList();

			if (File.Exists(m_BackupLocation + "\\UpdateList.xml") == false)
			{
				// means no updates installed..
				return arrList;
			}

			XmlDocument XD = new XmlDocument();
			XD.XmlResolver = null;
			XD.Load(m_BackupLocation + "\\UpdateList.xml");

			XmlNode Root = XD.SelectSingleNode("ROOT");

			if (Root == null)
			{
				// means no updates installed..
				return arrList;
			}

			foreach (XmlNode nd in Root.ChildNodes)
			{
				if (nd.Name.ToUpper() == "UPDATE")
				{
					// this is the Update details..
					UpdateDetails uDetails = new UpdateDetails();

					if (nd.Attributes.Count > 0)
					{
						XmlAttribute xDetails = nd.Attributes["GUID"];
						if (xDetails != null)
						{
							uDetails.GUID	= xDetails.Value;
						}
					}

					foreach (XmlNode nd1 in nd.ChildNodes)
					{
						switch (nd1.Name.ToUpper())
						{
							case "NAME":
								if (nd1.InnerText == null)
									continue;

								uDetails.Name	= nd1.InnerText;
								break;

							case "PRODUCT":
								if (nd1.InnerText == null)
									continue;

								uDetails.Product	= nd1.InnerText;
								break;

							case "VERSION":
								if (nd1.InnerText == null)
									continue;

								uDetails.Version	= nd1.InnerText;
								break;

							case "INSTALLDATE":
								if (nd1.InnerText != null)
								{
									uDetails.InstallDate	= nd1.InnerText;
								}
								break;
						}
					}

					// An UPDATE element without a GUID is still listed, with an empty GUID.
					arrList.Add(uDetails);
				}
			}

			return arrList;
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Get the updates details
			string windir = Environment.GetEnvironmentVariable("windir") + "\\$IxvotoUpdates$\\";
			
			if (windir != "")
			{
				// The chosen folder ends with a backslash, which the path building in
				// btnUninstall_Click relies on.
				m_BackupLocation = windir;
			}
			else
			{
				m_BackupLocation = @"C:\Windows\$IxvotoUpdates$\";
			}
			// The list must be loaded before UpdateNodes, which reads m_arrList.
			m_arrList = FindUpdateDetails();

			UpdateNodes();

			arrColorSyntaxLog = new System.Collections.ArrayList();

			// Syntax: "Expression|<color>|<whole line>|<remove expression>|<starts with>"
			arrColorSyntaxLog.Add("---|GREEN|TRUE|FALSE|TRUE");
			
			// Rule matching ignores case, so this rule matches the "File name:" lines written in
			// treeView1_AfterSelect.
			arrColorSyntaxLog.Add("File Name:|GREEN|TRUE|FALSE|TRUE");

			arrColorSyntaxLog.Add("\tUpdate file Details|BLUE|TRUE|FALSE|TRUE");
			arrColorSyntaxLog.Add("\tBackup file details|BLUE|TRUE|FALSE|TRUE");
			arrColorSyntaxLog.Add("\tCurrent file details|BLUE|TRUE|FALSE|TRUE");

			arrColorSyntaxLog.Add("\t\tCannot find the file|Red|TRUE|FALSE|TRUE");

			// Worked example: the line "\t\t*\t\tVersion: 1.0 (Version conflict)" starts with
			// "\t\t*". It is colored red, and the 3-character prefix is removed, leaving
			// "\t\tVersion: 1.0 (Version conflict)", which lines up with the other values.
			arrColorSyntaxLog.Add("\t\t*|RED|TRUE|TRUE|TRUE");

			// At load time the text box is still empty, so this call only sets the default color.
			ColorTextBoxEx(ref arrColorSyntaxLog, ref txtDetails);

		}

		/// <summary>
		/// Fills the form's whole area with a linear gradient, drawn directly on a Graphics object
		/// rather than in a paint handler.
		/// </summary>
		private void PaintGradientColor(System.Drawing.Color color1, System.Drawing.Color color2, System.Drawing.Drawing2D.LinearGradientMode mode)
		{

			System.Drawing.Drawing2D.LinearGradientBrush gradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush( new System.Drawing.RectangleF(0, 0, this.Width, this.Height), color1, color2, mode);
			System.Drawing.Graphics g = this.CreateGraphics();
			g.FillRectangle(gradientBrush, new System.Drawing.RectangleF(0, 0 , this.Width, this.Height));
			g.Dispose();
		}

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// For each rule in turn, walks the text box's lines while keeping VirtualStart as the
		/// character offset of the current line. Each line break counts as one character. The
		/// method selects the matching line or text and sets its color, and it may also cut the
		/// expression from the start of the line.
		/// </summary>
		private void ColorTextBoxEx(ref ArrayList arrSyntax, ref RichTextBox richTextBox1)
		{
			try
			{
				/*
					The syntax is 	"Expression" + "|<color>" + "|<bool>" + "|<bool>" + "|<bool>"
						Expression		:	What text we want to search for
						Color			:	RED, GREEN, BLUE, GRAY or YELLOW; anything else is black
						Bool 1			:	TRUE colors the whole line, otherwise only the matched text
						Bool 2			:	TRUE removes the expression from the start of the line
						Bool 3			:	TRUE matches only lines that start with the expression,
											otherwise the expression may be anywhere in the line
				*/

			
				// The offsets count one character per line break, as Windows' rich edit control
				// stores them; Mono's keeps "\r\n" as two.
				richTextBox1.Text = richTextBox1.Text.Replace("\r\n", "\n");

				//scan the text for matches
				richTextBox1.SelectionStart=0;
				// Resets all text to black first, so a repeated call does not keep colors from
				// text that has been replaced.
				richTextBox1.SelectionLength = richTextBox1.TextLength;
				richTextBox1.SelectionColor = System.Drawing.Color.Black;

				foreach(string strExpressionSyntax in arrSyntax)
				{
					// Split on the basis of "|"
					string [] arrSplit = strExpressionSyntax.Split('|');

					// Lines is read again for each rule, because an earlier rule may have removed
					// text and shifted the offsets.
					string [] newArr 			= richTextBox1.Lines;

				

					//scan each line
					int VirtualStart = 0; // (0=beginning of richTextBox1.Text, 
										  // 1=after first character in richTextBox1.Text, etc.)
					int iPos = -1;

					for (int intLines=0; intLines<newArr.Length; intLines++)
					{
						if (arrSplit[0] != "")
						{
							bool bFound = false;

							iPos = newArr[intLines].ToUpper().IndexOf(arrSplit[0].ToUpper());
							// In starts-with mode the line must begin with the expression.
							// Otherwise the expression may appear anywhere in the line. The
							// matching ignores case.
							if (arrSplit[4] == "TRUE" && newArr[intLines].ToUpper().StartsWith(arrSplit[0].ToUpper()) == true)
							{
								// Means we had to do "Start with"
								bFound = true;
							}
							else if (arrSplit[4] != "TRUE" && iPos >= 0)
							{
								bFound = true;
							}

							if (bFound == true)
							{
								if (arrSplit[2].ToUpper()=="TRUE")
								{
									// Means we have to highlight the entire line
									richTextBox1.SelectionStart  = VirtualStart;
									richTextBox1.SelectionLength = newArr[intLines].Length;
								}
								else if (iPos >= 0)
								{
									// In partial mode only the matched text is selected, using its
									// index within the line.
									richTextBox1.SelectionStart  = VirtualStart + iPos;	//starting location of the match
									richTextBox1.SelectionLength = arrSplit[0].Length;				//length of the match within the text
								}

					
								// Color the words
								switch (arrSplit[1].ToUpper())
								{
									case "RED":
										richTextBox1.SelectionColor = System.Drawing.Color.Red;
										break;

									case "GREEN":
										richTextBox1.SelectionColor = System.Drawing.Color.Green;
										break;

									case "BLUE":
										richTextBox1.SelectionColor = System.Drawing.Color.Blue;
										break;

									case "GRAY":
										richTextBox1.SelectionColor = System.Drawing.Color.Gray;
										break;

									case "YELLOW":
										richTextBox1.SelectionColor = System.Drawing.Color.Yellow;
										break;
										
									default:
										richTextBox1.SelectionColor = System.Drawing.Color.Black;
										break;
								}

								if (arrSplit[3].ToUpper()=="TRUE")
								{
									// Replaces the selection with itself minus its leading
									// expression (a whole line keeps the rest, a lone match goes),
									// and gives the new text the color just set: Mono's box would
									// give it the color before it.
									System.Drawing.Color color = richTextBox1.SelectionColor;
									int start = richTextBox1.SelectionStart;
									string remainder = richTextBox1.SelectedText.Substring(arrSplit[0].Length);
									richTextBox1.SelectedText = remainder;
									richTextBox1.Select(start, remainder.Length);
									richTextBox1.SelectionColor = color;
									// The offset grows by the shortened length. For example, a
									// 17-character line that loses a 3-character prefix adds 17 +
									// 1 - 3 = 15.
									VirtualStart += newArr[intLines].Length + 1 - arrSplit[0].Length; //add the length of this line, including carriage return
								
								}
								else
								{
									VirtualStart += newArr[intLines].Length + 1; //add the length of this line, including carriage return
								}
							}
							else
							{
								VirtualStart += newArr[intLines].Length + 1;	//add the length of this line, including carriage return
							}
						}
						else
						{
							VirtualStart += newArr[intLines].Length + 1;	//add the length of this line, including carriage return
						}
					} //for loop
				} // foreach

				// Clears the selection so that no text appears highlighted afterwards.
				richTextBox1.SelectionLength = 0;

			}
			catch(Exception)
			{
				// Any exception ends the coloring at that point, and the text keeps whatever
				// colors were already applied.
			}
		}
	}
}
