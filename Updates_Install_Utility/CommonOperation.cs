/*
 * Static helpers shared by the utility: folder creation, plain file writes, two ways of coloring a
 * RichTextBox log, the UpdateList.xml register and copying the control panel executable into the
 * backup root. Both coloring methods walk the box's Lines while keeping a running character
 * offset, each line's length plus one for the line break. This lets a match be selected and
 * recolored in place. When a matched prefix is also deleted, the offset is advanced by the
 * shortened length so later lines still line up. New update entries go at the front of the list,
 * so the file reads newest first.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using System.Xml;

namespace Updates_Install_Utility
{
	/// <summary>
	/// Summary description for CommonOps.
	/// </summary>
	public class CommonOperation
	{

        /// <summary>
        /// Carries no state; every member is static.
        /// </summary>
        public CommonOperation()
		{
		}


        /// <summary>
        /// This method will make directories
        /// </summary>
        /// <param name="sPath"></param>
        /// <returns></returns>
        public static bool mkDirs(string sPath)
        {
            // Same prefix walk as clsCommands.mkDirs: each backslash-terminated prefix past the
            // path's root is created in turn. A failure only returns false, with no message.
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
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method will write to file
        /// </summary>
        public static void WriteToFile(string path, string contents, bool Append)
        {
            // Append true adds to an existing file and false replaces it; the file is created if
            // absent.
            StreamWriter sw = new StreamWriter(path, Append);
            sw.Write(contents);
            sw.Close();
        }


        /// <summary>
        /// This method will color text box
        /// </summary>
        /// <param name="arrSyntax"></param>
        /// <param name="richTextBox1"></param>
        public static  void ColorTextBoxEx(ref ArrayList arrSyntax, ref RichTextBox richTextBox1)
        {
            // Each entry is text|color|whole|remove|startsWith, split on the pipe. An entry with
            // fewer than five fields throws once its text is non-empty, which the catch swallows,
            // so every later rule is skipped.
            try
            {
                // The offsets count one character per line break, as Windows' rich edit control
                // stores them; Mono's keeps "\r\n" as two.
                richTextBox1.Text = richTextBox1.Text.Replace("\r\n", "\n");
                //highlight everything in black first
                richTextBox1.SelectionStart = 0;
                richTextBox1.SelectionLength = richTextBox1.TextLength;
                richTextBox1.SelectionColor = Color.Black;

                foreach(string s in arrSyntax)
                {
                    //syntax1|color2|IsWhole3|RemoveCommand4|bStartsWithCommand5
                    //split and loop
                    string [] arrArguments = s.Split('|');


                    //extract position and highlight
                    string[] arrRows = richTextBox1.Lines;
                    // Character offset of the current line's start within the box text.
                    int position = 0;
                    int index = -1;
                    for (int i = 0; i < arrRows.Length; i++)
                    {
                        if (arrArguments[0] != "")
                        {
                            bool bHighLight = false;
                            // Case-insensitive position of the rule's text in the line, used for
                            // partial selection.
                            index = arrRows[i].ToUpper().IndexOf(arrArguments[0].ToUpper()); // first index
                            // The startsWith field must be exactly TRUE in capitals, while the
                            // whole and remove fields are compared after uppercasing.
                            if(arrArguments[4] == "TRUE" && arrRows[i].ToUpper().StartsWith(arrArguments[0].ToUpper())) // if true and row starts with
                            {
                                bHighLight = true;
                            }
                            else if(arrArguments[4] != "TRUE" && index >= 0) // or if false and row contains
                            {
                                bHighLight = true;
                            }

                            if (bHighLight)
                            {
                                // Whole mode colors the entire line; otherwise only the first
                                // occurrence of the text is selected.
                                if (arrArguments[2].ToUpper() == "TRUE")
                                {
                                    richTextBox1.SelectionStart = position;
                                    richTextBox1.SelectionLength = arrRows[i].Length;
                                }
                                else
                                {
                                    if (index >= 0)
                                    {
                                        richTextBox1.SelectionStart = position + index;
                                        richTextBox1.SelectionLength = arrArguments[0].Length;
                                    }
                                }

                                //set color
                                switch (arrArguments[1].ToUpper())
                                {
                                    case "RED":
                                        richTextBox1.SelectionColor = Color.Red;
                                        break;
                                    case "GREEN":
                                        richTextBox1.SelectionColor = Color.Green;
                                        break;
                                    case "BLUE":
                                        richTextBox1.SelectionColor = Color.Blue;
                                        break;
                                    case "GRAY":
                                        richTextBox1.SelectionColor = Color.Gray;
                                        break;
                                    case "YELLOW":
                                        richTextBox1.SelectionColor = Color.Yellow;
                                        break;
                                    default:
                                        richTextBox1.SelectionColor = Color.Black;
                                        break;
                                }

                                //removne the command also if requiired
                                if(arrArguments[3].ToUpper() == "TRUE")
                                {
                                    // The selection loses its first text-length characters: a
                                    // whole line keeps the rest, a lone match goes. For the line
                                    // ERR:Disk full (13 characters) and text ERR:, the line
                                    // becomes Disk full and the offset moves by 13 + 1 - 4 = 10.
                                    // The new text gets the color just set, which Mono's box
                                    // would not give it.
                                    Color color = richTextBox1.SelectionColor;
                                    int start = richTextBox1.SelectionStart;
                                    string remainder = richTextBox1.SelectedText.Substring(arrArguments[0].Length);
                                    richTextBox1.SelectedText = remainder;
                                    richTextBox1.Select(start, remainder.Length);
                                    richTextBox1.SelectionColor = color;
                                    position += arrRows[i].Length + 1 - arrArguments[0].Length;
                                }
                                else
                                {
                                    // Without removal the line keeps its length, so the offset
                                    // moves by the full length plus the line break.
                                    position += arrRows[i].Length + 1;
                                }
                            }
                            else
                            {
                                position += arrRows[i].Length + 1;
                            }
                        }
                        else
                        {
                            // Rules with empty text never match any line.
                            position += arrRows[i].Length + 1;
                        }
                    }//for (int i = 0; i < arrRows.Length; i++)

                }//foreach(string s in arrSyntax)
                
				// Collapses the selection so no text is left highlighted.
				richTextBox1.SelectionLength = 0;
            }
            catch(Exception)
            {
                // Any exception stops coloring silently, leaving lines already processed in their
                // new colors.
            }
        }



        /// <summary>
        /// This method will color text box
        /// </summary>
        /// <param name="redLineAbbr"></param>
        /// <param name="blueLineAbbr"></param>
        /// <param name="greenLineAbbr"></param>
        /// <param name="highlightCommand"></param>
        /// <param name="highlightCommandMiddle"></param>
        /// <param name="richTextBox1"></param>
        /// <param name="bStripAbbr"></param>
        public static  void ColorTextBox(string redLineAbbr, string blueLineAbbr, string greenLineAbbr, 
            string highlightCommand, string highlightCommandMiddle, ref RichTextBox richTextBox1, bool bStripAbbr)
        {
            // Each category is a comma-separated list; empty items are skipped by the checks
            // below, so an empty list matches nothing.
            try
            {                                
                // One character per line break, as in ColorTextBoxEx.
                richTextBox1.Text = richTextBox1.Text.Replace("\r\n", "\n");
                //highlight everything in black first
                richTextBox1.SelectionStart = 0;
                richTextBox1.SelectionLength = richTextBox1.TextLength;
				richTextBox1.SelectionColor = Color.Black;
				
                //extract position and highlight
                string[] arrRows = richTextBox1.Lines;
                int position = 0;

                //extract comma separated abbreviations
                string[] arrRedLineAbbr    = redLineAbbr.Split(',');
                string[] arrBlueLineAbbr   = blueLineAbbr.Split(',');
                string[] arrGreenLineAbbr  = greenLineAbbr.Split(',');
                string[] arrHighlightCmd   = highlightCommand.Split(',');
                string[] arrHighlightCmdMid = highlightCommandMiddle.Split(',');
                

                //loop thru rows and highlight them
                for (int i = 0; i < arrRows.Length; i++)
                {
                    // Flags are reset per line. A line can match several categories, and strAbb
                    // ends up holding the abbreviation from the last one checked; a leading
                    // command keeps its own in strCmdAbb.
                    bool bHighLightRed		= false;
                    bool bHighLightBlue		= false;
                    bool bHighLightGreen	= false;
                    bool bHighLightCommand	= false;
                    bool bHighLightCommandMid = false;
                    int index               = -1;


                    string strAbb			= "";
                    string strCmdAbb		= "";


                    //find the command and extract keyword
                    

                    //is this a red line ?
                    foreach (string strRed in arrRedLineAbbr)
                    {                                                
                        // A red match is a case-insensitive prefix; only the first matching
                        // abbreviation in the list counts.
                        if (arrRows[i].ToUpper().StartsWith(strRed.ToUpper()) && strRed != "")
                        {                  
                            strAbb = strRed;
                            bHighLightRed = true;
                            break;
                        }
                        
                    }

                    //is this a blue line ?
                    foreach (string strBlue in arrBlueLineAbbr)
                    {
                        if (arrRows[i].ToUpper().StartsWith(strBlue.ToUpper()) && strBlue != "")
                        {
                            strAbb = strBlue;
                            bHighLightBlue = true;
                            break;
                        }
                    }

                    //is this a green line ?
                    foreach (string strGreen in arrGreenLineAbbr)
                    {
                        if (arrRows[i].ToUpper().StartsWith(strGreen.ToUpper()) && strGreen != "")
                        {
                            strAbb = strGreen;
                            bHighLightGreen = true;
                            break;
                        }
                    }

                    //is this a command line ?
                    foreach (string strCmd in arrHighlightCmd)
                    {
                        if (arrRows[i].ToUpper().StartsWith(strCmd.ToUpper()) && strCmd != "")
                        {
                            strAbb = strCmd;
                            strCmdAbb = strCmd;
                            bHighLightCommand = true;
                            break;
                        }
                    }

                    //is this a milidle cmd line
                    foreach (string strCmd in arrHighlightCmdMid)
                    {
                        if(strCmd != "")
                        {
                            // Middle commands match anywhere in the line; index keeps the first
                            // occurrence for the selection below.
                            index = arrRows[i].ToUpper().IndexOf(strCmd.ToUpper()); // first index

                            if (arrRows[i].ToUpper().StartsWith(strCmd.ToUpper()) || index >= 0 )
                            {
                                strAbb = strCmd;
                                bHighLightCommandMid = true;
                                break;
                            }
                        }
                    }

                    

                    //if true then highlight

                    if(bHighLightRed || bHighLightBlue || bHighLightGreen || bHighLightCommand || bHighLightCommandMid)
                    {
                        //WHOLE
                        if(!bHighLightCommand && !bHighLightCommandMid)
                        {
                            richTextBox1.SelectionStart = position;
                            richTextBox1.SelectionLength = arrRows[i].Length;
                        }
                            
                        
                        ////Color
                        if(bHighLightRed)
                            richTextBox1.SelectionColor = Color.Red;
                        else if(bHighLightBlue)
                            richTextBox1.SelectionColor = Color.Blue;
                        else if(bHighLightGreen)
                            richTextBox1.SelectionColor = Color.Green;
                        
                        //just abbrevation
                        if(bHighLightCommand)
                        {
                            // A leading command gets only its prefix colored blue.
                            richTextBox1.SelectionStart = position;
                            richTextBox1.SelectionLength = strCmdAbb.Length;
                            richTextBox1.SelectionColor = Color.Blue;
                        }
                        if(bHighLightCommandMid)
                        {
                            // A middle command's first occurrence is colored green with its own
                            // length; when both command kinds match, this selection is the one
                            // left for stripping.
                            richTextBox1.SelectionStart = position + index;
                            richTextBox1.SelectionLength = strAbb.Length;
                            richTextBox1.SelectionColor = Color.Green;
                        }
                        //remove abbreviation
                        if(bStripAbbr)
                        {
                            // The selection loses its first abbreviation-length characters: a
                            // whole line loses the abbreviation at its start, a selected command
                            // goes. For OK Done (7 characters) and abbreviation OK plus a space,
                            // the line becomes Done and the offset moves by 7 + 1 - 3 = 5.
                            richTextBox1.SelectedText = richTextBox1.SelectedText.Substring(strAbb.Length);
                            position += arrRows[i].Length + 1 - strAbb.Length;
                        }
                        else
                             position += arrRows[i].Length + 1;

                    }
                    else
                    {
                        // Unmatched lines are skipped with only the offset advanced.
                        position += arrRows[i].Length + 1;
                    }
                }
                
				//deselect all
				richTextBox1.SelectionLength = 0;
            }
            catch(Exception)
            {
                // Exceptions are swallowed, leaving any partial coloring in place.
            }
        }

        /// <summary>
        /// This method will add an entry in update list file
        /// </summary>
        /// <param name="objUpdate"></param>
        /// <returns></returns>
        public static bool AddEntryInUpdateList(ref UpdateDetails objUpdate, string backupLocation)
        {
            //update list filename
            string sUpdateListFilename = backupLocation + @"\UpdateList.xml";

            //Check to see if directory exists and then initialize new document 
            //only if it does not exist
            if(!File.Exists(sUpdateListFilename))
            {
                //just make sure folder exists
                if(!Directory.Exists(backupLocation))
                {
                    // Folder creation is attempted before the writer opens the file; its result is
                    // not checked.
                    mkDirs(backupLocation);
                }


                // Seeds a new list with an empty ROOT element so the load below always finds a
                // document element.
                XmlTextWriter textWriter = new XmlTextWriter(sUpdateListFilename, null);
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("ROOT");
                textWriter.WriteEndElement();
                textWriter.Close();
            }

            //load document
            XmlDocument XMLDoc = new XmlDocument();
            // No external resources are fetched while loading the list.
            XMLDoc.XmlResolver = null;
            XMLDoc.Load(sUpdateListFilename);


            //create new element
            XmlElement objNode = XMLDoc.CreateElement("Update");
            objNode.SetAttribute("GUID", objUpdate.GUID);
            // Prepended under ROOT so the newest update appears first.
            XMLDoc.DocumentElement.PrependChild(objNode);

            // Child order is Name, Product, Version, InstallDate, filled from the matching
            // UpdateDetails properties.
            XmlElement objUpdateName		= XMLDoc.CreateElement("Name");
            XmlElement objUpdateProduct		= XMLDoc.CreateElement("Product");
            XmlElement objUpdateVersion		= XMLDoc.CreateElement("Version");
            
			XmlElement objUpdateInstallDate = XMLDoc.CreateElement("InstallDate");

            objNode.AppendChild(objUpdateName);
            objNode.AppendChild(objUpdateProduct);
            objNode.AppendChild(objUpdateVersion);
         
            objNode.AppendChild(objUpdateInstallDate);

            // Text nodes are escaped by XmlDocument on save, so special characters in the values
            // stay well-formed.
            XmlText objUpdateTextName			= XMLDoc.CreateTextNode(objUpdate.Name);
            XmlText objUpdateTextProduct			= XMLDoc.CreateTextNode(objUpdate.Product);
            XmlText objUpdateTextVersion		= XMLDoc.CreateTextNode(objUpdate.Version);
            XmlText objUpdateTextInstallDate	= XMLDoc.CreateTextNode(objUpdate.InstallDate);

            objUpdateName.AppendChild(objUpdateTextName);
            objUpdateProduct.AppendChild(objUpdateTextProduct);
            objUpdateVersion.AppendChild(objUpdateTextVersion);
            
			objUpdateInstallDate.AppendChild(objUpdateTextInstallDate);

            //save to file
            XMLDoc.Save(sUpdateListFilename);

            // Returns true whenever it gets this far; load or save failures propagate as
            // exceptions to the caller.
            return true;
            
        }

        /// <summary>
        /// This method will copy control panel exe to the update folders
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <returns></returns>
        public static bool CopyControlPanelExe(string backupLocation)
        {
            //make sure control panel is in the update list 
            string sFileName = "\\Updates Control Panel.exe";
            // bCopied reports whether the backup root ends up holding the executable, and bCopy
            // whether this call must copy it there.
            bool bCopied = false;
            bool bCopy = false;
                
            // sFileName starts with a backslash, so it is joined straight onto the folder.
            if(File.Exists(backupLocation + sFileName))
            {
                bCopied = true;                    
                if(File.Exists(Application.StartupPath + sFileName))
                {
                    FileInfo fileInfo1 = new FileInfo(backupLocation + sFileName);
                    FileInfo fileInfo2 = new FileInfo(Application.StartupPath + sFileName);

                    //overwrite only newer files
                    if(fileInfo1.LastWriteTimeUtc < fileInfo2.LastWriteTimeUtc)
                        bCopy = true;

                }
            }//if(File.Exists(backupLocation + sFileName))
            else if(File.Exists(Application.StartupPath + sFileName))
            {
                // Absent from the backup root but present next to this program, so it is copied
                // in. When it is missing from both places the method returns false.
                bCopy = true;
            }

            if(bCopy)
            {
                //just make sure folder exists
                if(!Directory.Exists(backupLocation))
                {
                    mkDirs(backupLocation);
                }

                //copy control panel executable
                File.Copy(Application.StartupPath + sFileName, backupLocation + sFileName, true);
                bCopied = true;
            }
            
            // True if the executable was already present in the backup root or has just been
            // copied there.
            return bCopied;
        }
    }
}
