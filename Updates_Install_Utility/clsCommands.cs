/*
 * Each object describes one package step, chosen by m_CommandType: copying a file, installing an
 * assembly into the global assembly cache, or running a shell command. ExecuteCommand takes a
 * backup flag. In backup mode, file and assembly steps copy the installed file into a folder named
 * by m_FileGUID under m_BackupLocation and append their versions to Details.XML. Otherwise they
 * overwrite the installed file or call gacutil, and command steps run through CMD. Nothing is
 * returned: outcomes are left in m_Error, m_Warning, m_Message and m_LogMessage for the caller to
 * read.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace Updates_Install_Utility
{
    public class clsCommands
    {
        //class data members
        public string m_FileName = "";
        /// <summary>
        /// Folder that holds the installed file being replaced; BackupGACDll overwrites it with the
        /// folder where the assembly was found, ending in a backslash.
        /// </summary>
        public string m_OldFilePath = "";
        /// <summary>
        /// Package folder holding the new file and, for GACUTIL steps, gacutil.exe itself.
        /// </summary>
        public string m_NewFilePath = "";
        /// <summary>
        /// Backup root; the per-file folder is this string plus the GUID with no separator added,
        /// so it must end in a backslash to nest inside it.
        /// </summary>
        public string m_BackupLocation = "";
        public string m_StartupPath = "";
        /// <summary>
        /// Set only when a backup succeeds, to the path of the saved copy.
        /// </summary>
        public string m_BackupFileFullPath = "";
        /// <summary>
        /// The three old-file values and the three New values below are filled by
        /// GetFileInformation during backup, from the installed file and the package file
        /// respectively.
        /// </summary>
        public string m_Version = "";
        public string m_ProductVersion = "";
        public string m_TimeStamp = "";
        public string m_VersionNew = "";
        public string m_ProductVersionNew = "";
        public string m_TimeStampNew = "";
        /// <summary>
        /// Generated once per object; it names the backup folder and is written as the Backup
        /// element's text in Details.XML, linking the record to the saved copy.
        /// </summary>
        public string m_FileGUID = "";
        /// <summary>
        /// Compared by exact, case-sensitive match against "COPY_FILE", "GACUTIL" and "COMMAND";
        /// any other value makes ExecuteCommand do nothing and GetDestinationLocation return "".
        /// </summary>
        public string m_CommandType = "COPY_FILE";
        public string m_Message = "";
        public string m_LogMessage = "";
        public bool	m_Error = false;
       

        /// <summary>
        /// Only ever set to true here, so an object reused after a warning keeps it.
        /// </summary>
        public bool m_Warning = false;
		/// <summary>
		/// Stays -1 until SetIndex is called.
		/// </summary>
		public int m_Index = -1;
		/// <summary>
		/// Optional display name; when empty, Command reports the raw command text instead.
		/// </summary>
		public string m_CommandName = ""; 
     

        public clsCommands()
        {
            m_FileGUID = System.Guid.NewGuid().ToString();
        }
        public void SetIndex(int index)
        {
            m_Index = index;
        }

        /// <summary>
        /// This method will execute command
        /// </summary>
        /// <param name="bBackupFiles"></param>
        public void ExecuteCommand(bool bBackupFiles)
        {
            // COMMAND steps run only when not backing up; in backup mode they and unknown types
            // leave every result field untouched.
            if(m_CommandType == "COPY_FILE")
            {
                //copy the file
                this.CopyFile(bBackupFiles);
            }
            else if(m_CommandType == "GACUTIL")
            {
                //for self-registered dlls
                if(bBackupFiles)
                    m_Error = !this.BackupGACDll();
                else
                    this.RegisterGacDll();
            }
            else if(m_CommandType == "COMMAND" && !bBackupFiles)
            {
                //Command to execute
                this.Command();
            }
        }


        /// <summary>
        /// This method will return the location where file will be installed
        /// </summary>
        /// <returns></returns>
        public string GetDestinationLocation()
        {
            if(m_CommandType == "COPY_FILE")
            {
                // Built by string joining only; the file is not checked for existence.
                return m_OldFilePath + "\\" + m_FileName;
            }
            else if(m_CommandType == "GACUTIL")
            {
                // For a system directory of C:\Windows\system32 this gives C:\Windows\ plus
                // \assembly, so the search starts in the Windows assembly folder.
                string sFolder = Environment.SystemDirectory.Replace("system32", "") + "\\assembly";
                string sLocation = "";
                // The match comes back through the ref argument, staying "" when nothing is found.
                GetFilesRecursive( sFolder, m_FileName, ref sLocation );
                return sLocation;
            }

            return "";
        }




        /// <summary>
        /// This method will execute a command
        /// </summary>
        public void Command()
        {
            try
            {
                if(m_CommandName == "")
                    m_Message = m_FileName;
                else
                    m_Message = m_CommandName + " (Executed command: " + m_FileName + ")";
                m_Error = false;
                // For COMMAND steps m_FileName holds the command line; /C makes CMD run it and
                // then exit.
                this.ExecuteProcess("CMD.exe", "/C " + m_FileName);
                // A fixed two-second pause follows the wait, whatever the command did.
                System.Threading.Thread.Sleep(2000);
            }
            catch(Exception ex)
            {
                // Reached when the process cannot be started.
                m_Error = true;
                m_Message =  "Cannot execute command '" + m_FileName + "'\r\n" + ex.Message;
            }                       
        }

        /// <summary>
        /// This method will execute a process
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="argument"></param>
        private bool ExecuteProcess(string processName, string argument)
        {
            //call out batch file
            //
            using (Process p = Process.Start(processName, argument))
            {
                // Waits at most 30 seconds; true only when the process has ended by then with exit
                // code 0.
                return p.WaitForExit(30000) && p.ExitCode == 0;
            }
        }
        
        /// <summary>
        /// This method will copy the file
        /// </summary>
        /// <returns></returns>
        public void CopyFile(bool bBackupFiles )
        {
            // Checked in both modes; a missing folder counts as both an error and a warning, and
            // nothing is copied.
            if( !Directory.Exists( m_OldFilePath ) )
            {
                m_Error = true;
                m_Warning = true;
                
                if(bBackupFiles)
                    m_Message = "Cannot backup file '" + m_FileName + "'.  File does not exist in source folder '" + m_OldFilePath + "'.  This is not a problem if the galaxy is new, has never been deployed, currently not deployed, or certain objects are not deployed.";
                else
                    m_Message = "Cannot copy file '" + m_FileName + "'.  Destination folder '" + m_OldFilePath + "' does not exist.  This is not a problem if this is a new galaxy, has never been deployed, currently not deployed, or certain objects are not deployed.";
                
                return;
            }
                    
			
			try               
			{  
                //Section to backup files
                if(bBackupFiles)
                {
                    // Backup mode ends here: the package file is never copied in this pass.
                    if(!BackupFile(m_FileName, m_OldFilePath))
                    {
                        m_Error = true;
                        return;
                    }
                    else
                        m_Error = false;
                    return;
                }
                else
                {

                    //log message
                    m_LogMessage = "Copy file ==> Source: \"" + m_NewFilePath + "\\" + m_FileName + "\", Destination: \"" + m_OldFilePath +  "\\" + m_FileName + "\"";


                    //actual file copy


                    if( File.Exists( m_OldFilePath + "\\" + m_FileName ) )
                    {
                        // Copying happens only when a file of that name is already installed, and
                        // it overwrites it; a missing package file makes File.Copy throw into the
                        // catch below.
                        File.Copy(m_NewFilePath + "\\" + m_FileName, m_OldFilePath + "\\" + m_FileName, true);                        
                        
                        m_Error = false;
                        m_Message = "'" + m_FileName + "' copied successfully to folder " + m_OldFilePath;
                    }
                    else 
                    {
                        // m_Error keeps whatever value it had before.
                        m_Warning = true;
                        m_Message = "'" + m_FileName + "' does not exist in " + m_OldFilePath + " folder.  This is not a problem if this galaxy is new, has never been deployed, currently not deployed, or certain objects are not deployed.";
                    }
                }
			}
			catch(Exception ex)
			{
                m_Error = true;
                m_Message = "Cannot copy file '" + m_FileName + "'; " + ex.Message;
			}
		}

        //Helper method to quote 
        private string DoubleQuoteStr(string str)
        {
            // Wraps the value in double quotes for an XML attribute, with the markup characters
            // inside it escaped.
            return "\"" + System.Security.SecurityElement.Escape(str) + "\"";
        }

        /// <summary>
        /// Saves one file before it is replaced. For m_BackupLocation D:\Backups\ and a GUID g, the
        /// copy goes to D:\Backups\g\ plus fileName, and a File record goes to
        /// D:\Backups\Details.XML. Returns false with m_Message set on any failure.
        /// </summary>
        private bool BackupFile(string fileName, string filePath)
        {
            try
            {
                //Repath that will contain whole backup system
                string sPath = m_BackupLocation + m_FileGUID + "\\";
                // The result of mkDirs is ignored; a folder that could not be created surfaces
                // later as a File.Copy exception.
                mkDirs(sPath);

                //log message
                m_LogMessage = "Copy file ==> Source: " + filePath + "\\" + fileName + "\", Destination: \"" + sPath + fileName +  "\"";

                m_Message = "From '" + filePath + "\\" + fileName + "\"' to folder " + sPath;

                if(File.Exists(Path.Combine(filePath, fileName)))
                {
                    m_BackupFileFullPath = sPath + fileName;
                    // Reads from the member paths rather than the parameters; every caller passes
                    // m_FileName and m_OldFilePath, so this is the same file that was just
                    // checked.
                    GetFileInformation(m_OldFilePath + "\\" + m_FileName, ref m_Version, ref m_TimeStamp, ref m_ProductVersion );
                    // Throws if the package lacks the new file, which lands in the catch below.
                    GetFileInformation(m_NewFilePath + "\\" + m_FileName, ref m_VersionNew, ref m_TimeStampNew, ref m_ProductVersionNew);

                    //save information to the Details.XML file
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();
			                
					
                    // Appends a bare File fragment with no enclosing root, so Details.XML grows as
                    // a sequence of these records.
                    builder.Append("\t<File FileName=" + DoubleQuoteStr(m_FileName) + ">\r\n");
                    builder.Append("\t\t<Backup Version=" + DoubleQuoteStr(m_Version) + " TimeStamp=" + DoubleQuoteStr(m_TimeStamp) + " ProductVersion=" + DoubleQuoteStr(m_ProductVersion) + ">" + m_FileGUID + "</Backup>\r\n");
                    builder.Append("\t\t<Install Version=" + DoubleQuoteStr(m_VersionNew) + " TimeStamp=" + DoubleQuoteStr(m_TimeStampNew) + " ProductVersion=" + DoubleQuoteStr(m_ProductVersionNew) + ">" + System.Security.SecurityElement.Escape(m_OldFilePath) + "</Install>\r\n");
                    builder.Append("\t</File>\r\n");
                    
                    // Opened in append mode; the record is written before the copy, so it stays
                    // even if the copy then fails.
                    StreamWriter sw = new StreamWriter(m_BackupLocation + "\\Details.XML", true);
                    sw.Write(builder.ToString());
                    sw.Close();

                    //copy the file
                    File.Copy(filePath + "\\" + fileName, sPath + fileName, true);
                    return true; // backup successful
                }
                else
                {
                    m_Message = "Failed to make backup of file '" + filePath + fileName +  ".  File does not exist.";
                    return false; // backup failed
                }
            }
            catch (Exception ex)
            {
                // Any exception in this method, including a failed copy, is reported with this
                // package-related wording.
                m_Message = ex.Message + " file does not exist in the Hot Fix package.";
                return false; // backup failed
            }
        }

        //This method will get the file information like version number and timestamp
        public void GetFileInformation(string fileName, ref string version, ref string timeStamp, ref string productVersion)
        {
            //get file information
            System.Diagnostics.FileVersionInfo fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName);
            // FileVersion and ProductVersion come from the file's version resource and can be null
            // when it has none.
            System.IO.FileInfo fileTimeStamp = new System.IO.FileInfo(fileName);

            version = fileInfo.FileVersion;
            productVersion = fileInfo.ProductVersion;
            // The UTC write time is turned into text in the current culture's date format.
            timeStamp = fileTimeStamp.LastWriteTimeUtc.ToString();
        }

        //This method will create folders when needed
        public bool mkDirs(string sPath)
        {
            // Adding the trailing backslash makes the loop also create the last folder. The walk
            // starts past the path's root: for C:\A\B the prefixes tried are C:\A and C:\A\B, and
            // for \\server\share\A they are \\server\share and \\server\share\A.
            if (!sPath.EndsWith("\\"))
            {
                sPath = string.Format("{0}\\", sPath);
            }
            try
            {
                int i = sPath.IndexOf("\\", Path.GetPathRoot(sPath).Length);
                while (i > 0)
                {                    
                    string sSubPath = sPath.Substring(0, i);
                    if (!Directory.Exists(sSubPath))
                    {
                        Directory.CreateDirectory(sSubPath);
                    }
                    i = sPath.IndexOf("\\", i + 1);
                }
            }
            catch (System.Exception exc)
            {   
                // The error text is left in m_Message for the caller.
                m_Message = exc.Message; 
                return false;
            }
            return true;
        }



        /// <summary>
        /// This method will back up the registered GAC dll's
        /// </summary>
        /// <returns></returns>
        private bool BackupGACDll()
        {
            string sLocation = "";
            // Same assembly folder as GetDestinationLocation; the fallback below applies only when
            // that folder does not exist.
            string sFolder =  Environment.SystemDirectory.Replace("system32", "") + "\\assembly";
            //make sure we are searching in a valid folder
            if(!Directory.Exists(sFolder) || sFolder == "")
                sFolder = "c:\\WINDOWS\\assembly";


            // The folder tree is searched up to the first match; a large cache can take time.
            GetFilesRecursive( sFolder, m_FileName, ref sLocation );

            if( sLocation != "" && File.Exists(sLocation) )
            {
                //get the location without filename
                int i = sLocation.LastIndexOf( m_FileName, StringComparison.OrdinalIgnoreCase );
                if(i > 0)
                    m_OldFilePath = sLocation.Substring(0, i);

                //only proceed if file exist
                return BackupFile(m_FileName, m_OldFilePath);                
            }
            else
            {
                m_Message = "Failed to make backup file '" + sLocation + ".  File does not exist";
                return false;
            }
        }



        /// <summary>
        /// This method will search the directory recursively until it finds the file
        /// </summary>
        /// <param name="searchDir"></param>
        /// <param name="searchPattern"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public string GetFilesRecursive( string searchDir, string searchPattern, ref string str)
        {
            try
            {
                //try getting the file path in the directory 
                string[]	files;
                string[]	subDirs;
    			
                // Lists the matching files first; the temp check below runs only after this
                // listing succeeds.
                files = Directory.GetFiles(searchDir, searchPattern);
                char ch = '\\';
                //if the search falls in a temp directory stop here, since GAC file will not be there             

                if(searchDir.ToLower().Split(ch)  != null)
                {
                    foreach(string el in searchDir.ToLower().Split(ch))
                    {
                        // Any path segment named temp or tmp, in any case, ends the search of this
                        // branch.
                        if( el == "temp" || el == "tmp")
                            return "";
                    }
                }
                


                //proceed with the search
                foreach(string strThisFile in files)
                {
                    // Confirms the listed file name ends with the pattern, ignoring case.
                    if( strThisFile.ToUpper().EndsWith(searchPattern.ToUpper()) )
                    {
                        str = strThisFile;
                        return strThisFile;
                    }
                }

                //check for subdirectories
                subDirs = Directory.GetDirectories(searchDir);
                // The first match, in this folder or below, ends the search.
                foreach(string str1 in subDirs)
                    if (GetFilesRecursive(str1, searchPattern, ref str) != "")
                        return str;
            }
            catch(Exception)
            {
                // Errors such as access denied silently end the search of this one folder.
            }

            return "";
        }

        /// <summary>
        /// This method will register the GAC dll only
        /// </summary>
        public void RegisterGacDll()
        {
            try
            {
                // gacutil.exe is taken from the package folder, not from the system.
                string sUtilPath = m_NewFilePath + "\\gacutil.exe";
                // /i installs the assembly and /f forces it to be reinstalled if already present.
                // A gacutil that fails or is still running after 30 seconds fails the step.
                if (!this.ExecuteProcess(sUtilPath, " /f /i \"" + m_NewFilePath + "\\" + m_FileName + "\""))
                    throw new Exception("gacutil did not install it.");

                m_Message = " Successfully installed file '" + m_FileName + "' in GAC";
                m_LogMessage = "\"" + m_NewFilePath + "\\" + "gacutil\" /f /i \"" + m_NewFilePath + "\\" + m_FileName + "\"";
                m_Error = false;
            }
            catch(Exception ex)
            {
                m_Error = true;
                m_Message = "Cannot install file '" + m_FileName + "' to GAC.  " + ex.Message;
            }  
        }


    }
}
