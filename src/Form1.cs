/*
 * Runs as an invisible launcher that compares the newest ESManager build on an FTP server with the
 * versioned executable in the local install folder, replaces the local files when they differ, and
 * then starts ESManager elevated. Form1_LoadAsync drives every step: it gets a key from
 * RestHelper.Key, decrypts the FTP address, credentials and folder path with Decrypt, and reads
 * the FTP listing through GetDirectoryInformation. On a mismatch it downloads, unzips and renames
 * files before launching. The decrypted FTP fields must be set before any FTP helper runs, and
 * every reported error ends by killing all VersionChecker processes, this one included.
 */
using CallRestfulApiInWinform;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VersionChecker
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Install root; the ESManager folder is built beneath it as Manager\ESManager.
        /// </summary>
        private string strPath_Common = ConfigurationManager.AppSettings["strPath_Common"] ?? @"C:\Landero\";

        private string strParam;

        /// <summary>
        /// Process name that is killed before its files are replaced.
        /// </summary>
        private string strthisProcess_Name_Main = "ESManager";

        /// <summary>
        /// Name of this program's own process, used to terminate itself; it is also excluded when
        /// scanning, because VersionChecker.exe has the same 18-character length as a versioned
        /// ESManager executable.
        /// </summary>
        private string strthisProcess_Name = "VersionChecker";
        /// <summary>
        /// Name of the local versioned executable without ".exe"; it stays null if no matching file
        /// is found.
        /// </summary>
        private string strPCVer;
        /// <summary>
        /// Name of the newest zip on the server, cut to its last 18 characters.
        /// </summary>
        private string strHeaderVer;

        /// <summary>
        /// The FTP settings are stored Base64-encrypted and only usable after Decrypt with the key
        /// from RestHelper.Key.
        /// </summary>
        private string FtpServerIP = ConfigurationManager.AppSettings["FtpServerIP"] ??
            "m2Bxfy+jrliN0IM5XO2oB+hBkCU1H8OkcEk8NAYBRD+bAGsNsTgylMMj+oq7sCNn";
        private string FtpServerID = ConfigurationManager.AppSettings["FtpServerID"] ??
            "ubmQEOsmWW7EcbLpem9AwsLseZeCnhGOg2+F8T6ULDQ=";
        private string FtpServerPW = ConfigurationManager.AppSettings["FtpServerPW"] ??
            "YzKJ4QvW4jvk8XNkN8ilJVv5nDeS/uM6XOtk4jN3qKk=";
        private string strFtpServerIP;
        private string strFtpServerID;
        private string strFtpServerPW;

        private string Esmanager_LastVersion_Path_InFtp = ConfigurationManager.AppSettings["Esmanager_LastVersion_Path_InFtp"] ??
            "y0FRNiQP3iSisoVu5D3t7EMdLpRZSAgxfOcceUNujpMZB4mgMOwXDebNkjJodDVXeFKMbeIhLYLlecFvUNdKDQ==";
        /// <summary>
        /// Holds the bare version while files are renamed, then is reassigned to version plus
        /// ".zip" before launch.
        /// </summary>
        private string strVersion;

        /// <summary>
        /// Last result of GetDirectoryInformation for the ESManager folder.
        /// </summary>
        private List<DirectoryItem> listing;

        public Form1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Both the update and the launch run here; the form only exists to host this handler and
        /// is hidden.
        /// </summary>
        private async void Form1_LoadAsync(object sender, EventArgs e)
        {
            // The form is fully transparent and kept off the taskbar, so the user only ever sees
            // error message boxes.
            Opacity = 0;
            ShowInTaskbar = false;

            string[] commands = Environment.GetCommandLineArgs();

            // GetCommandLineArgs()[0] is the program path; a value with no backslash is rejected
            // with V003.
            if (!(commands[0].Contains('\\')))
            {
                ErrorCodeMessageBoxNKillHimself("V003", "비정상적인 접근. ");
            }

            else
            {
                try
                {
                    // Indexing commands[1] throws when no argument was passed, which lands in the
                    // catch below as V002.
                    if (!(commands[1] == null))
                    {
                        string strJson = await RestHelper.Key();
                        // The handler is attached only after the awaited key call, so AfterLoading
                        // can only run on an activation that comes later.
                        Activated += new EventHandler(AfterLoading);
                        var jdoKey = JObject.Parse(strJson);

                        string strGetKey = jdoKey["key"].ToString();

                        strFtpServerIP = Decrypt(FtpServerIP, strGetKey);
                        strFtpServerID = Decrypt(FtpServerID, strGetKey);
                        strFtpServerPW = Decrypt(FtpServerPW, strGetKey);

                        // Ends with a separator because later paths are joined with plain string
                        // concatenation.
                        string strEsmanager_Path = Path.Combine(strPath_Common, "Manager", "ESManager") + Path.DirectorySeparatorChar;

                        string strEsmanager_LastVersion_Path = Decrypt(Esmanager_LastVersion_Path_InFtp,
                            strGetKey);

                        // For example, a listed name "ESManager1.0.0.zip" (18 characters) gives
                        // strHeaderVer "ESManager1.0.0.zip" and strVersion "1.0.0", since the last
                        // 9 characters are "1.0.0.zip".
                        strHeaderVer = GetEsmanager_VersionLastWithzip_InFtp(strEsmanager_LastVersion_Path);
                        strHeaderVer = strHeaderVer.Substring(strHeaderVer.Length - 18);
                        strVersion = strHeaderVer.Substring(strHeaderVer.Length - 9).Replace(".zip", "");

                        //전체 파일 읽기.
                        DirectoryInfo diEsmanager = new DirectoryInfo(strEsmanager_Path);
                        // Only the first .exe whose full name is 18 characters and is not
                        // VersionChecker.exe is taken, e.g. "ESManager1.0.0.exe" gives strPCVer
                        // "ESManager1.0.0".
                        foreach (FileInfo _file in diEsmanager.GetFiles())
                        {
                            if ((_file.Extension.ToLower().CompareTo(".exe") == 0) && 
                                _file.Name.Length == 18 && _file.Name.Substring(0, _file.Name.Length - 4) !=
                                "VersionChecker")
                            {
                                
                                strPCVer = _file.Name.Substring(0, _file.Name.Length - 4);
                                break;
                            }
                        }

                        // If no versioned exe was found, strPCVer is null, so ".zip" never matches
                        // and an update is always performed.
                        if (strHeaderVer != strPCVer + ".zip")
                        {
                            // ESManager is stopped first so its executables can be deleted and
                            // overwritten.
                            kill_TnFProcess(strthisProcess_Name_Main);

                                try
                                {
                                    string strFtpDownPath = "ftp://" + strFtpServerIP + strEsmanager_LastVersion_Path +
                                                            "/" + strHeaderVer;
                                    string strPathNfileName = strEsmanager_Path + strHeaderVer;
                                   

                                // The zip is saved under its server name inside the ESManager
                                // folder, where UnzipWork expects it.
                                FtpDownOnlyone(strFtpServerID, strFtpServerPW, strFtpDownPath,
                                        strPathNfileName);
                                }
                                catch (Exception ex)
                                {
                                    ErrorCodeMessageBoxNKillHimself("V704", "ftp 다운 문제. " + ex.Message);
                                    kill_TnFProcess(strthisProcess_Name);
                                }

                                try
                                {
                                    // After extraction, "ESManager1.0.0.exe" is copied to
                                    // "ESManager.exe" (the version removed), replacing the
                                    // unversioned copy deleted just before.
                                    UnzipWork(strEsmanager_Path, strHeaderVer);
                                    AFileDelete(strEsmanager_Path + "ESManager.exe");
                                    File.Copy(strEsmanager_Path + strHeaderVer.Replace(".zip", ".exe"),
                                    strEsmanager_Path + strHeaderVer.Replace(strVersion, "").Replace(".zip", ".exe"));
                                }
                                catch (Exception ex)
                                {
                                    ErrorCodeMessageBoxNKillHimself("V005", "zip 해제 문제. " + ex.Message);
                                    kill_TnFProcess(strthisProcess_Name);
                                }

                                // Removes the downloaded zip and the previous versioned exe; with
                                // a null strPCVer the second path is just ".exe", and a missing
                                // file is skipped.
                                AFileDelete(strEsmanager_Path + strHeaderVer);
                            AFileDelete(strEsmanager_Path + strPCVer + ".exe");
                        }

            


                        //프로세스 실행.
                        string strProcessParam = commands[1] + "^" + strGetKey;
                        
                        // The child gets the original first argument and the key joined by '^'.
                        // With strVersion now "1.0.0.zip", the replacement below leaves
                        // "ESManager", so the launched file is "ESManager.exe".
                        strVersion = strHeaderVer.Substring(strHeaderVer.Length - 9);

                        string strExePath = strEsmanager_Path + strHeaderVer.Replace(strVersion, "").Replace(".zip", ".exe");
                        Start_AProcess(strExePath + ".exe", strProcessParam);

                    }
                    
                }
                catch (Exception ex)
                {
                    ErrorCodeMessageBoxNKillHimself("V002", "비정상적인 접근. " + ex.Message);
                }
            }

            // On the normal path the program ends here by killing its own process.
            kill_TnFProcess(strthisProcess_Name);
        }

        /// <summary>
        /// Unsubscribes itself so it runs once, then waits half a second and exits the message
        /// loop.
        /// </summary>
        private void AfterLoading(object sender, EventArgs e)
        {
            Activated -= new EventHandler(AfterLoading);

            System.Threading.Thread.Sleep(500);
            Application.Exit();
        }

        /// <summary>
        /// Restores '+' characters that arrived as spaces, derives the AES key (32 bytes) and then
        /// the IV (next 16 bytes) from strKey with Rfc2898DeriveBytes and a fixed salt, and decodes
        /// the plaintext as UTF-16, so the input must have been encrypted from UTF-16 bytes.
        /// </summary>
        public static string Decrypt(string cipherText, string strKey)
        {
            cipherText = cipherText.Replace(" ", "+");
            var cipherBytes = Convert.FromBase64String(cipherText);

            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(strKey, new byte[]
                {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                });
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(),
                        CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        // Closing the CryptoStream writes the final padded block into ms, so
                        // ToArray must come after it.
                        cs.Close();
                    }

                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return cipherText;
        }

        /// <summary>
        /// UseShellExecute must be true for the "runas" verb, which requests elevation; a refused
        /// prompt or missing file is reported as V101.
        /// </summary>
        public void Start_AProcess(string strPath)
        {
            try
            {
                Process pro = new Process();
                pro.StartInfo.FileName = strPath;
                pro.StartInfo.UseShellExecute = true;
                pro.StartInfo.Verb = "runas";
                pro.Start();
            }
            catch (Exception ex)
            {
                ErrorCodeMessageBoxNKillHimself("V101", " " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the single-argument overload but passes strParam as the command line; failures
        /// are reported as V000.
        /// </summary>
        public void Start_AProcess(string strPath, string strParam)
        {
            try
            {
                Process pro = new Process();
                pro.StartInfo.FileName = strPath;
                pro.StartInfo.Arguments = strParam;
                pro.StartInfo.UseShellExecute = true;
                pro.StartInfo.Verb = "runas";
                pro.Start();
            }
            catch (Exception ex)
            {
                ErrorCodeMessageBoxNKillHimself("V000", " " + ex.Message);
            }
        }

        /// <summary>
        /// The message box blocks until dismissed; then every process named VersionChecker is
        /// killed, which ends this program too.
        /// </summary>
        public void ErrorCodeMessageBoxNKillHimself(String strErrorCode, String strMsg)
        {
            MessageBox.Show(strErrorCode + " : " + strMsg, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            kill_Process(strthisProcess_Name);
        }

        /// <summary>
        /// Kills every process with the given name, not only one instance.
        /// </summary>
        public void kill_Process(String strProcessBeKilled)
        {
            Process[] processes = Process.GetProcessesByName(strProcessBeKilled);
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }
        /// <summary>
        /// Copies the remote file in 10 KB chunks; File.Create overwrites any existing local file,
        /// and failures are reported here as V701.
        /// </summary>
        private void FtpDownOnlyone(string strftpID, string strftpPW, string fileUrl, string strlocalFilePath)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(fileUrl);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(strftpID, strftpPW);

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (Stream output = File.Create(strlocalFilePath))
                {
                    byte[] buffer = new byte[10 * 1024];
                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorCodeMessageBoxNKillHimself("V701", "Ftp 에러. " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the zip at strUnzipPath + strHeaderVer and extracts every entry into strUnzipPath,
        /// overwriting existing files without asking.
        /// </summary>
        private void UnzipWork(string strUnzipPath, string strHeaderVer)
        {
            using (ZipFile zip = ZipFile.Read(strUnzipPath + strHeaderVer))
            {
                foreach (ZipEntry e in zip)
                {
                    e.Extract(strUnzipPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

        /// <summary>
        /// Same behaviour as kill_Process: every process with the given name is killed.
        /// </summary>
        public void kill_TnFProcess(String strProcessBeKilled)
        {
            Process[] processes = Process.GetProcessesByName(strProcessBeKilled);
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Always returns true, whatever strContentName is.
        /// </summary>
        private bool IsItCorrectOfHavingFiles(string strContentName)
        {
            bool isItCorrect = true;
        
            return isItCorrect;
        }

        /// <summary>
        /// Deletes subdirectories depth-first and then baseDir with its files; an IOException or
        /// UnauthorizedAccessException gets exactly one retry, and a second failure propagates to
        /// the caller.
        /// </summary>
        private void RemoveDirectoriesifExit_Real(string baseDir)
        {
            foreach (string dir in Directory.GetDirectories(baseDir))
            {
                RemoveDirectoriesifExit_Real(dir);
            }

            try
            {
                Directory.Delete(baseDir, true);
            }
            catch (IOException)
            {
                Directory.Delete(baseDir, true);
            }
            catch (UnauthorizedAccessException)
            {
                Directory.Delete(baseDir, true);
            }
        }

        /// <summary>
        /// Waits MS milliseconds while pumping the message queue with DoEvents, so the UI keeps
        /// responding; the loop ends once the current time passes the target, and that time is
        /// returned.
        /// </summary>
        private static DateTime Delay(int MS)
        {
            DateTime ThisMoment = DateTime.Now;
            TimeSpan duration = new TimeSpan(0, 0, 0, 0, MS);
            DateTime AfterWards = ThisMoment.Add(duration);

            while (AfterWards >= ThisMoment)
            {
                Application.DoEvents();
                ThisMoment = DateTime.Now;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// A missing file is silently skipped; a failed delete is reported as V005.
        /// </summary>
        private void AFileDelete(string strPathNFilename)
        {
            // Delete the file if it exists.
            try
            {
                FileInfo fiTemp = new FileInfo(strPathNFilename);
                if (fiTemp.Exists)
                {
                    fiTemp.Delete();
                }
            }
            catch (Exception ex)
            {
                ErrorCodeMessageBoxNKillHimself("V005", "파일의 삭제 문제. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the name of the first entry in the server's listing order; an empty folder makes
        /// listing[0] throw, caught in Form1_LoadAsync as V002.
        /// </summary>
        private string GetEsmanager_VersionLastWithzip_InFtp(string strEsmanager_LastVersion_Path)
        {
            string strAbsolutePath = "ftp://" + strFtpServerIP + strEsmanager_LastVersion_Path;
            listing = GetDirectoryInformation(strAbsolutePath, strFtpServerID, strFtpServerPW);

            return listing[0].Name;
        }

        /// <summary>
        /// Parses each line of a ListDirectoryDetails response by fixed offsets and recurses into
        /// entries marked as directories, building a tree of DirectoryItem.
        /// </summary>
        public List<DirectoryItem> GetDirectoryInformation(string address, string username, string password)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(address);
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            request.Credentials = new NetworkCredential(username, password);
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;

            List<DirectoryItem> result = new List<DirectoryItem>();
            String[] files = null;
            try
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The response is split on CRLF only, with blank lines dropped.
                        files = reader.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorCodeMessageBoxNKillHimself("V007", "ftp 연결에 문제가 발생하였습니다. " + ex.Message);
            }

            foreach (string record in files)
            {
                string Filec = record;
                // Each line is read in fixed columns: the first 17 characters are the timestamp,
                // characters 24 to 28 are compared with "<dir>", and the name starts at character
                // 39. Any line shorter than 39 characters throws.
                string strCreateTime = Filec.Substring(0, 17);
                Filec = Filec.Remove(0, 24);
                string strChkDir = Filec.Substring(0, 5);
                bool IsADir = strChkDir.Equals("<dir>", StringComparison.InvariantCultureIgnoreCase);
                Filec = Filec.Remove(0, 5);
                Filec = Filec.Remove(0, 10);

                DirectoryItem item = new DirectoryItem()
                {
                    BaseUri = new Uri(address),
                    IsDirectory = IsADir,
                    Name = Filec
                };

                Debug.WriteLine(item.AbsolutePath);
                // Each subdirectory costs another FTP request, made through its AbsolutePath.
                item.Items = item.IsDirectory ? GetDirectoryInformation(item.AbsolutePath, username, password) : null;

                result.Add(item);
            }

            return result;
        }

        private void MakingDirectoryIfnotExist(string strPath)
        {
            DirectoryInfo di;
            di = new DirectoryInfo(strPath);
            if (!di.Exists)
            {
                di.Create();
            }
        }

        /// <summary>
        /// One listing entry; Items holds child entries for directories and is null for files.
        /// </summary>
        public class DirectoryItem
        {
            public Uri BaseUri;
            public DateTime DateCreated;
            public bool IsDirectory;
            public string Name;
            public List<DirectoryItem> Items;
            public int intTotalcount;

            public string AbsolutePath
            {
                get
                {
                    return string.Format("{0}/{1}", BaseUri, Name);
                }
            }
        }
    }
}
