/*
 * Carries out the queue that frmMain built and shows its log. Once the window is shown, every
 * step gets its index and the update's backup folder (<backup location>\<update GUID>\); the log
 * previews each step's destination, then a backup pass and an install pass run every step, each
 * outcome taken from the step's own result fields. Details.XML gets the Updates root element
 * around the File records that the backup pass appends. Last, the update is recorded in
 * UpdateList.xml and the control panel is copied into the backup location.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Updates_Install_Utility
{
    public class frmInstallLog : System.Windows.Forms.Form
    {
        private System.Windows.Forms.RichTextBox txtLog;
        private System.Windows.Forms.Button btnClose;
        /// <summary>
        /// Queue, backup location and update details handed over by frmMain through SetData.
        /// </summary>
        private ArrayList m_arrCommands;
        private string m_BackupLocation = "";
        private UpdateDetails m_UpdateDetail;
        private string m_Separator = "============================================================================================\r\n";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public frmInstallLog()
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
            this.txtLog = new System.Windows.Forms.RichTextBox ();
            this.btnClose = new System.Windows.Forms.Button ();
            this.SuspendLayout ();
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.SystemColors.Window;
            this.txtLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtLog.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (System.Byte)( 0 ) ) );
            this.txtLog.Location = new System.Drawing.Point ( 8, 8 );
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.Size = new System.Drawing.Size ( 696, 336 );
            this.txtLog.TabIndex = 1;
            this.txtLog.Text = "";
            this.txtLog.WordWrap = false;
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Enabled = false;
            this.btnClose.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F );
            this.btnClose.Location = new System.Drawing.Point ( 600, 360 );
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size ( 104, 24 );
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "&Close";
            // 
            // frmInstallLog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size ( 5, 13 );
            this.ClientSize = new System.Drawing.Size ( 714, 391 );
            this.Controls.Add ( this.btnClose );
            this.Controls.Add ( this.txtLog );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmInstallLog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updates Install Utility";
            this.Shown += new System.EventHandler ( this.frmInstallLog_Shown );
            this.ResumeLayout ( false );
        }
        #endregion

        public void SetData(ref ArrayList arrCommands, string backupLocation, ref UpdateDetails updateDetail)
        {
            m_arrCommands = arrCommands;
            m_BackupLocation = backupLocation;
            m_UpdateDetail = updateDetail;
        }

        private void frmInstallLog_Shown(object sender, System.EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            InstallUpdates ();
            CommonOperation.ColorTextBox ( "Backup Failed,Install Failed", "Backup Warning,Install Warning,Log:", "===,Preview of update,Backup files,Install updates",
                "Copy File:,Install File using GacUtil:,Execute Command:,Backup Successful:,Install Successful:", "copied successfully to folder,to folder", ref txtLog, false );
            this.Cursor = Cursors.Default;
            this.btnClose.Enabled = true;
        }

        /// <summary>
        /// Preview, backup pass and install pass over the queue, then the update is recorded.
        /// </summary>
        private void InstallUpdates()
        {
            // Each step's own backup folder is this folder plus the step's file GUID.
            string sUpdateLocation = m_BackupLocation + m_UpdateDetail.GUID + "\\";
            // The preview line of each step, by its index, heads its outcomes in both passes.
            string[] arrStepText = new string[m_arrCommands.Count];

            AddLog ( m_Separator + "Preview of update\r\n" + m_Separator );
            for (int i = 0; i < m_arrCommands.Count; i++)
            {
                clsCommands objCommand = (clsCommands)m_arrCommands[i];
                objCommand.SetIndex ( i );
                objCommand.m_BackupLocation = sUpdateLocation;
                arrStepText[i] = GetStepText ( objCommand );
                AddLog ( arrStepText[i] );
            }

            AddLog ( m_Separator + "Backup files\r\n" + m_Separator );
            CommonOperation.mkDirs ( sUpdateLocation );
            CommonOperation.WriteToFile ( sUpdateLocation + "Details.XML", "<Updates>\r\n", false );
            foreach (clsCommands objCommand in m_arrCommands)
            {
                objCommand.ExecuteCommand ( true );
                // A COMMAND step has nothing to back up.
                if (objCommand.m_CommandType != "COMMAND")
                    AddLog ( arrStepText[objCommand.m_Index] + GetResultText ( "Backup", objCommand ) );
            }
            CommonOperation.WriteToFile ( sUpdateLocation + "Details.XML", "</Updates>\r\n", true );

            AddLog ( m_Separator + "Install updates\r\n" + m_Separator );
            foreach (clsCommands objCommand in m_arrCommands)
            {
                objCommand.ExecuteCommand ( false );
                AddLog ( arrStepText[objCommand.m_Index] + GetResultText ( "Install", objCommand ) );
            }

            m_UpdateDetail.InstallDate = DateTime.Now.ToString ();
            CommonOperation.AddEntryInUpdateList ( ref m_UpdateDetail, m_BackupLocation );
            CommonOperation.CopyControlPanelExe ( m_BackupLocation );
        }

        /// <summary>
        /// One line naming the step and where it goes.
        /// </summary>
        private string GetStepText(clsCommands objCommand)
        {
            if (objCommand.m_CommandType == "COMMAND")
                return "Execute Command: " + objCommand.m_FileName + "\r\n";
            if (objCommand.m_CommandType == "GACUTIL")
                return "Install File using GacUtil: " + objCommand.m_FileName + " " + objCommand.GetDestinationLocation () + "\r\n";
            return "Copy File: " + objCommand.GetDestinationLocation () + "\r\n";
        }

        /// <summary>
        /// The step's outcome as its result fields report it, and its log message when it has one.
        /// </summary>
        private string GetResultText(string sPass, clsCommands objCommand)
        {
            string sResult;
            if (objCommand.m_Warning)
                sResult = sPass + " Warning: ";
            else if (objCommand.m_Error)
                sResult = sPass + " Failed: ";
            else
                sResult = sPass + " Successful: ";
            sResult += objCommand.m_Message + "\r\n";
            if (objCommand.m_LogMessage != "")
                sResult += "Log: " + objCommand.m_LogMessage + "\r\n";
            return sResult;
        }

        private void AddLog(string sText)
        {
            txtLog.AppendText ( sText );
            txtLog.Refresh ();
        }
    }
}
