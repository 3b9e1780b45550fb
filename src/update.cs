/*
 * Applies an update package: it reads a manifest XML listing files, copies each one from the
 * package's temp folder into the application folder, and records the copied files in
 * upSelfdaily.xml under a new UpDate entry. It then starts upgrade.exe with "/u". ResolveUnder
 * keeps every resolved path inside its base folder. Errors are shown in a message box. The temp
 * and temprar folders under upPath are deleted whether the update succeeds or not.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace UpSelf
{
    public class update
    {
        /// <summary>
        /// Normalizes baseDir plus relative and returns it only if it is the base folder itself or
        /// lies beneath it, compared case-insensitively. For example, base C:\App with "..\x.dll"
        /// resolves to C:\x.dll and throws.
        /// </summary>
        private static string ResolveUnder(string baseDir, string relative)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(baseDir + "\\" + relative);
            // The separator is appended before StartsWith so that a sibling such as C:\AppOld does
            // not pass as a prefix match for C:\App.
            if (!string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path outside of target folder: " + relative);
            }
            return full;
        }
        public static void UpSelfDate(string xmlPath, string upPath, string uptime)
        {
            try
            {
                // Keeps only the text before the first double quote in each argument.
                xmlPath = xmlPath.Split('"')[0];
                upPath = upPath.Split('"')[0];
                if (File.Exists(xmlPath))
                {
                    XmlDocument xmlDoc_Self = new XmlDocument();
                    // A null resolver stops the load from fetching external DTDs or entities.
                    xmlDoc_Self.XmlResolver = null;
                    // The log must already exist in the startup folder with an UpDaily root. The
                    // new UpDate entry is attached to it only after the loop finishes.
                    xmlDoc_Self.Load(Application.StartupPath + "\\upSelfdaily.xml");
                    XmlNode xmlNode_Self = xmlDoc_Self.SelectSingleNode("UpDaily");
                    XmlElement xmleUpDate = xmlDoc_Self.CreateElement("UpDate");
                    xmleUpDate.SetAttribute("dateTime", uptime);

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(xmlPath);
                    // Each child of Upfile is read for FilePath, FileName and TempName. A missing
                    // attribute throws inside the loop, so execution goes to the message box and
                    // the cleanup.
                    XmlNodeList xmlNodeList = xmlDoc.SelectSingleNode("Upfile").ChildNodes;

                    string destinationFile = "";
                    string destinationPath = "";

                    foreach (XmlNode xmlNodeItem in xmlNodeList)
                    {
                        // An empty FilePath places the file directly in the startup folder.
                        // Otherwise both the file and its folder are checked to lie under that
                        // folder.
                        if (xmlNodeItem.Attributes["FilePath"].Value != "")
                        {
                            destinationFile = ResolveUnder(Application.StartupPath, xmlNodeItem.Attributes["FilePath"].Value + "\\" + xmlNodeItem.Attributes["FileName"].Value);
                            destinationPath = ResolveUnder(Application.StartupPath, xmlNodeItem.Attributes["FilePath"].Value);
                        }
                        else
                        {
                            destinationFile = ResolveUnder(Application.StartupPath, xmlNodeItem.Attributes["FileName"].Value);
                            destinationPath = Application.StartupPath;
                        }
                        // CreateDirectory also creates any missing parent folders.
                        if (!Directory.Exists(destinationPath))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }

                        // TempName is checked to resolve inside upPath\temp, so a package entry
                        // cannot copy from elsewhere. The old file is overwritten, not deleted
                        // first, so a source that fails to resolve or open leaves it in place.
                        File.Copy(ResolveUnder(upPath + "\\temp", xmlNodeItem.Attributes["TempName"].Value), destinationFile, true);

                        XmlElement xmleUpdateFile = xmlDoc_Self.CreateElement("UpdateFile");
                        xmleUpdateFile.SetAttribute("FileName", xmlNodeItem.Attributes["FileName"].Value);

                        xmleUpdateFile.SetAttribute("FilePath", xmlNodeItem.Attributes["FilePath"].Value);

                        xmleUpDate.AppendChild(xmleUpdateFile);
                    }

                    // If an exception occurs partway through the loop, the files copied so far
                    // stay in place but no UpDate entry is saved.
                    xmlNode_Self.AppendChild(xmleUpDate);
                    xmlDoc_Self.Save(Application.StartupPath + "\\upSelfdaily.xml");

                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    //目标进程的应用程序文件名(包括要启动的模块或可执行程序)
                    psi.FileName = "upgrade.exe";
                    //设置其命令行参数（更新符）
                    psi.Arguments = "/u";
                    psi.WorkingDirectory = Application.StartupPath;

                    // upgrade.exe is started only after the log is saved, and this method does not
                    // wait for it to finish.
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    MessageBox.Show("没有更新文件");
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
            finally
            {
                // This block runs on success, on failure and when the manifest is missing, so the
                // extracted package folders are removed every time.
                if (Directory.Exists(upPath + "\\temp"))
                {
                    Directory.Delete(upPath + "\\temp", true);
                }
                if (Directory.Exists(upPath + "\\temprar"))
                {
                    Directory.Delete(upPath + "\\temprar", true);
                }
            }
        }
    }
}
