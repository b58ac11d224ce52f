/*
 * Plain data holders record an installed update and, for each file it touched, that file's
 * backed-up and installed copies; nothing here fills or checks them.
 */
namespace Updates_Install_Utility
{
    using System;
    using System.Collections;
    using System.Resources;
    using System.Windows.Forms;

    public class UpdateDetails
    {
        /// <summary>
        /// Starts null rather than empty, so code must create the list before adding entries, and
        /// ArrayList does not restrict what type those entries are.
        /// </summary>
        public ArrayList FileList = null;
        public string GUID = "";
        public string InstallDate = "";
        public string Name = "";
        public string Product = "";
        public string Version = "";
    }

    public class UpdateFileDetails
    {
        public string BackupPath = "";
        public string BackupProductVersion = "";
        public string BackupTimeStamp = "";
        public string BackupVersion = "";
        public string FileName = "";
        public string InstalledPath = "";
        public string InstalledProductVersion = "";
        public string InstalledTimeStamp = "";
        public string InstalledVersion = "";
    }
}
