/*
 * Shows the manifest's README text read-only. Accept closes the window with DialogResult.OK and
 * Cancel with DialogResult.Cancel; frmMain reads the result and closes on anything but OK.
 */
using System;
using System.Windows.Forms;

namespace Updates_Install_Utility
{
    /// <summary>
    /// A fixed-size modal dialog: each button carries its own DialogResult, so a click ends
    /// ShowDialog without a Click handler, and AcceptButton and CancelButton map Enter and Esc to
    /// the same two results.
    /// </summary>
    public class frmLicense : System.Windows.Forms.Form
    {
        /// <summary>
        /// The tests read this box by its field name, and they click the buttons by caption with
        /// '&amp;' removed ("I Accept", "Cancel"), so renaming either breaks them.
        /// </summary>
        private System.Windows.Forms.RichTextBox txtLicense;
        private System.Windows.Forms.Button btnAccept;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// The readMe string is shown as plain text: it is assigned to Text, not Rtf.
        /// </summary>
        public frmLicense(string readMe)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // This must follow InitializeComponent, which creates the box and clears its Text; an
            // earlier assignment would hit a null field.
            this.txtLicense.Text = readMe;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Only an explicit Dispose releases the container; a finalizer call goes straight to
            // base.Dispose.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            // The base form disposes the controls added to Controls.
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtLicense = new System.Windows.Forms.RichTextBox ();
            this.btnAccept = new System.Windows.Forms.Button ();
            this.btnCancel = new System.Windows.Forms.Button ();
            this.SuspendLayout ();
            // 
            // txtLicense
            // 
            this.txtLicense.BackColor = System.Drawing.SystemColors.Window;
            this.txtLicense.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtLicense.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (System.Byte)( 0 ) ) );
            this.txtLicense.Location = new System.Drawing.Point ( 8, 8 );
            this.txtLicense.Name = "txtLicense";
            this.txtLicense.ReadOnly = true;
            this.txtLicense.Size = new System.Drawing.Size ( 696, 336 );
            this.txtLicense.TabIndex = 2;
            this.txtLicense.Text = "";
            // 
            // btnAccept
            // 
            this.btnAccept.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAccept.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F );
            this.btnAccept.Location = new System.Drawing.Point ( 488, 360 );
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size ( 104, 24 );
            this.btnAccept.TabIndex = 0;
            this.btnAccept.Text = "I &Accept";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font ( "Microsoft Sans Serif", 8.25F );
            this.btnCancel.Location = new System.Drawing.Point ( 600, 360 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size ( 104, 24 );
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            // 
            // frmLicense
            // 
            this.AcceptButton = this.btnAccept;
            this.AutoScaleBaseSize = new System.Drawing.Size ( 5, 13 );
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size ( 714, 391 );
            this.Controls.Add ( this.btnCancel );
            this.Controls.Add ( this.btnAccept );
            this.Controls.Add ( this.txtLicense );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLicense";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updates Install Utility";
            this.ResumeLayout ( false );
        }
        #endregion
    }
}
