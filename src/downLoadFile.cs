/*
 * Repairs an installation by fetching two JSON file lists over HTTP, one for the product chosen by
 * ProductsKey and one for router files. Each listed file's MD5 is compared with the copy under the
 * exe folder, and only missing or changed files are downloaded. StartDownload drives the run: it
 * fetches the lists, moving every URL to the backup host if the first reply is not HTTP 200, then
 * creates folders, calls CheckFileDiff and downloads each file through a temp file. The version
 * files are rewritten only when every download succeeded, and CheckUpdate later compares those
 * files with the server. ShowPercent, OutInfo and DownloadComplete are raised directly, so
 * handlers must be attached before StartDownload runs.
 */
#define UseSDK3
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using SoftRepairTool.Utils;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.ComponentModel;
namespace SoftRepairTool
{
    /// <summary>
    /// Implements INotifyPropertyChanged only for the Precent property. Progress, status text and
    /// completion are reported through the three delegate events.
    /// </summary>
    public  class downLoadFile: INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after each 512-byte chunk with the percentage of bytes written so far across
        /// every file in the run, not the current file alone.
        /// </summary>
        public  event TShowPercent  ShowPercent;
        public event TComplete DownloadComplete;
        /// <summary>
        /// Receives the status and error text from StartDownload, both download methods and
        /// WriteVersionFile.
        /// </summary>
        public event TOutInfo OutInfo;
        private string GetUpdateUrl;
        private string GetCheckString;
        /// <summary>
        /// Root for every local path in a run. Downloaded names are combined with it, and
        /// IsInBasicPath rejects targets that resolve outside it.
        /// </summary>
        private string BasicPath=Application.StartupPath;//exe路径
        private string CheckRouterUrl;//路由器检测
        private string GetRouterUrl;//修复路由器
        private string VersionFilePath;//版本文件位置
        private string VersionRouterPath;//路由器的版本文件位置

        private string baseurl;
        private string version;
        private string RouterVersion;
        /// <summary>
        /// Maps a ProductsKey string to the skey query value, so key "16" gives skey=weixin. A key
        /// with no entry yields null, which string.Format turns into an empty skey.
        /// </summary>
        private System.Collections.Hashtable ProductName = new System.Collections.Hashtable();

        /// <summary>
        /// Static, so every instance sends its GetUrlText requests through this one tool.
        /// </summary>
        static Rwx.Comp.HttpRequestToolV2 httpTools = new Rwx.Comp.HttpRequestToolV2();
        public downLoadFile(object sender,string ProductsKey)
        {
            ProductName["0"] = "box";
            ProductName["1"] = "taobao";
            ProductName["2"] = "box2";
            ProductName["3"] = "alibaba";
            ProductName["5"] = "qqqf";
            ProductName["6"] = "yjqf";
            ProductName["9"] = "qyqqqf";
            ProductName["10"] = "tqqcy";
            ProductName["13"] = "qymlss";
            ProductName["16"] = "weixin";
            ProductName["17"] = "caiji";
            ProductName["26"] = "qiyeqq2";
            ProductName["27"] = "yyqunfa";
            ProductName["29"] = "qqlbs";
            // Kept in a field because ChangeUrl rebuilds the product URLs from it later.
            this.ProductsKey = ProductsKey;
            // The isFull=True URL is the one StartDownload deserializes as an UpdateFileList. The
            // URL without it gives the text that CheckUpdate compares with the first line of the
            // local version file.
            GetUpdateUrl = string.Format("http://upgrade.example/CheckUpdate.php?skey={0}&isFull=True", ProductName[ProductsKey]);
            GetCheckString = string.Format("http://upgrade.example/CheckUpdate.php?skey={0}", ProductName[ProductsKey]);
            CheckRouterUrl = "http://upgrade.example/CheckUpdate.php?skey=router";
            GetRouterUrl = "http://upgrade.example/CheckUpdate.php?skey=router&isFull=True";
            VersionFilePath = Path.Combine(BasicPath, "VersionConfig.cfg");
            // Built by string concatenation under save\Routers, which is the folder where
            // StartDownload places router files.
            VersionRouterPath = BasicPath + @"\save\Routers\VersionConfig.cfg";
            this.sender = sender;
        }
        #region 更改BASEURL时候更改
        /// <summary>
        /// Moves all four URLs, router ones included, to the backup host, so later router fetches
        /// and CheckUpdate calls on this instance also go there. StartDownload calls this at most
        /// once per run, and the change is logged to the SyncLog folder.
        /// </summary>
        private void ChangeUrl()
        {
            GetUpdateUrl = string.Format("http://backup-upgrade.example/SoftUpdate/CheckUpdate.ashx?skey={0}&isFull=True", ProductName[ProductsKey]);
            GetCheckString = string.Format("http://backup-upgrade.example/SoftUpdate/CheckUpdate.ashx?skey={0}", ProductName[ProductsKey]);
            CheckRouterUrl = "http://backup-upgrade.example/SoftUpdate/CheckUpdate.ashx?skey=router";
            GetRouterUrl = "http://backup-upgrade.example/SoftUpdate/CheckUpdate.ashx?skey=router&isFull=True";
            SaveLog("channel_changed", null);
        }
        #endregion
        /// <summary>
        /// 核对差异
        /// </summary>
        /// <param name="ufl"></param>
        /// <returns></returns>
        private UpdateFileList CheckFileDiff(UpdateFileList ufl)
        {
            string Path="";
            string FilePath;
            UpdateFileList result = new UpdateFileList();
            // Each entry has its placeholders resolved and is queued when the local file is
            // missing or its hash differs. For example, "bin\|MainNWE|.config" becomes
            // "bin\启动程序.config" and "|MainNF|" becomes "启动程序.exe".
            foreach (UpdateFile uf in ufl.files)
            {
                FilePath = uf.filename;

                if (FilePath.IndexOf("|MainNF|") >= 0)
                {
                    FilePath = FilePath.Replace("|MainNF|", "启动程序.exe");
                }
                if (FilePath.IndexOf("|MainNWE|") >= 0)
                {
                    FilePath = FilePath.Replace("|MainNWE|", "启动程序");
                }
                Path = System.IO.Path.Combine(BasicPath, FilePath);
                // The resolved name is written back into the same UpdateFile object that goes into
                // the result, so StartDownload downloads to the resolved name.
                uf.filename = FilePath;
                if (File.Exists(Path))
                {
                    string localmd5 = GetMD5HashFromFile(Path);
                    // A file that exists but cannot be hashed yields "", and it is then neither
                    // compared nor queued.
                    if (localmd5 != "")
                    {
                        // The comparison is case-sensitive against the lowercase hex from
                        // GetMD5HashFromFile, so a server hash in uppercase never matches and the
                        // file is always queued.
                        if (localmd5 != uf.hash)
                        {
                            result.files.Add(uf);
                        }
                    }
                }
                else
                {
                    result.files.Add(uf);
                }

            }
            return result;
        }

        /// <summary>
        /// Unlike GetUrlText, the GetUrlText2 overloads call HttpWebRequest directly with a
        /// 30-second timeout and return a plain string, or null on failure.
        /// </summary>
        public static string GetUrlText2(Uri Uri)
        {
            return GetUrlText2(Uri, Encoding.Default, 30);
        }
        public static Rwx.Comp.ResponseResult GetUrlText(string Uri, Encoding eEncoding)
        {
            // A null encoding falls back to Encoding.Default, and the timeout is 30.
            if (eEncoding == null) return GetUrlText(Uri, Encoding.Default, 30);
            return GetUrlText(Uri, eEncoding, 30);
        }

        public static Rwx.Comp.ResponseResult GetUrlText(string Uri)
        {
            return GetUrlText(Uri, Encoding.UTF8, 30);
        }

        public static string GetUrlText2(Uri Uri, Encoding Coding, int TimeOut)
        {
            WebResponse Response = null;
            Stream rStream = null;
            StreamReader rStreamReader = null;

            try
            {
                HttpWebRequest HttpRequest = (HttpWebRequest)HttpWebRequest.Create(Uri);
                HttpRequest.Timeout = TimeOut * 1000;
                Response = HttpRequest.GetResponse();

                if (!(Response.ContentType.ToLower().StartsWith("text/") || Response.ContentType.ToLower().IndexOf("javascript") >= 0))
                    return null;

                rStream = Response.GetResponseStream();
                rStreamReader = new StreamReader(rStream, Coding);

                return rStreamReader.ReadToEnd();
            }
            catch (WebException ex)
            {
                return null;
            }
            catch (IOException ex)
            {
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (rStreamReader != null)
                    rStreamReader.Close();
                if (rStream != null)
                    rStream.Close();
                if (Response != null)
                    Response.Close();
            }
        }

        /// <summary>
        /// Sends a GET through the shared httpTools with an empty header dictionary and a fixed
        /// browser User-Agent, using one encoding for both request and response. The status code
        /// and body come back in the ResponseResult.
        /// </summary>
        public static Rwx.Comp.ResponseResult GetUrlText(string Uri, Encoding Coding, int TimeOut)
        {
            Dictionary<HttpRequestHeader, string> RequestHeaders = new Dictionary<HttpRequestHeader, string>();
            return httpTools.SendRequest(Uri, TimeOut, "GET", null, Coding, Coding, false, RequestHeaders, "*/*", @"User-Agent:Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.94 Safari/537.36", false, false, false);
        }

        /// <summary>
        /// Returns the 16-byte MD5 as 32 lowercase hex characters. Any exception, such as a missing
        /// or locked file, returns "".
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                FileStream file = new FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" gives two lowercase digits per byte, so byte 10 becomes "0a".
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        #region downloadFile
        /// <summary>  
        /// 下载文件  
        /// </summary>  
        /// <param name="strFileName">下载文件保存路径</param>  
        /// <param name="file">下载文件地址</param>  
        /// <returns>等于0为下载失败，等于1为下载成功</returns>  
        public int DownloadFile(string strFileName,string file)
        {
            int Value = 0;
            long fileLength = 0;
            FileStream fs = null;
            // Any leftover temp file is deleted and recreated, so each attempt starts at length
            // zero and fileLength stays 0.
            string tempFileName = strFileName + ".tmp";//下载成功后才替换原文件
            if (File.Exists(tempFileName))
            {
                File.Delete(tempFileName);
                fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create);
                fileLength = 0;
            }
            else
            {
                fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create);
                fileLength = 0;
            }

            System.Net.HttpWebRequest httpRequest = null;
            System.IO.Stream ResponseStream = null;
            try
            {
                httpRequest = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(@file);
                if (fileLength > 0)  //断点续传核心，设置远程访问文件流的起始位置  
                    httpRequest.AddRange(fileLength);
                ResponseStream = httpRequest.GetResponse().GetResponseStream();
                byte[] btArray = new byte[512];
                int contentSize = 0;
                if (ResponseStream != null)
                {
                    contentSize = ResponseStream.Read(btArray, 0, 512);
                    while (contentSize > 0)
                    {
                        fs.Write(btArray, 0, contentSize);
                        // FileCurSize and FileSize are doubles summed over the whole run, so the
                        // division is not integer division. With FileSize 2048, the percent is 25
                        // after 512 bytes and 50 after 1024.
                        FileCurSize += contentSize;
                        contentSize = ResponseStream.Read(btArray, 0, 512);
                        _Precent =(int)Math.Round(FileCurSize / FileSize * 100, 0);
                        ShowPercent(_Precent);
                    }
                    Value = 1;
                }
            }
            catch (Exception err)
            {
                OutInfo(string.Format("异常消息：{0}，异常堆栈信息：{1}", err.Message, err.StackTrace));
                Value = 0;
                // Only an exception whose message contains this English text maps to -1, which
                // StartDownload reports as a DNS problem. Any other failure stays 0.
                if (err.Message.IndexOf("The remote name could not be resolved") > -1)
                {
                    Value = -1;
                }
                else
                {
                    Value = 0;
                }
            }
            finally
            {
                // Closes the response, aborts the request and closes the temp FileStream before
                // ReplaceWithDownloaded runs, so the temp file is no longer open when it is moved
                // or deleted.
                if (ResponseStream != null)
                {
                    ResponseStream.Close();
                    ResponseStream.Dispose();
                }
                if (httpRequest != null)
                {
                    httpRequest.Abort();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
            ReplaceWithDownloaded(tempFileName, strFileName, Value);

            return Value;
        }

        /// <summary>  
        /// 下载文件  
        /// </summary>  
        /// <param name="strFileName">下载文件保存路径</param>  
        /// <param name="file">下载文件地址</param>  
        /// <returns>等于0为下载失败，等于1为下载成功</returns>  
        public int DownloadFileWithBreakPoint(string strFileName, string file)
        {
            int Value = 0;
            long fileLength = 0;
            FileStream fs = null;
            string tempFileName = strFileName + ".tmp";//下载成功后才替换原文件
            if (File.Exists(tempFileName))
            {
                File.Delete(tempFileName);
                fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create);
                fileLength = 0;
            }
            else
            {
                fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create);
                fileLength = 0;
            }

            System.Net.HttpWebRequest httpRequest=null;
            System.IO.Stream ResponseStream=null;

            try
            {
                httpRequest = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(@file);
                if (fileLength > 0)  //断点续传核心，设置远程访问文件流的起始位置  
                    httpRequest.AddRange(fileLength);
                ResponseStream = httpRequest.GetResponse().GetResponseStream();
                byte[] btArray = new byte[512];
                int contentSize = 0;
                if (ResponseStream != null)
                {
                    contentSize = ResponseStream.Read(btArray, 0, 512);
                    while (contentSize > 0)
                    {
                        fs.Write(btArray, 0, contentSize);
                        FileCurSize += contentSize;
                        contentSize = ResponseStream.Read(btArray, 0, 512);
                        _Precent = (int)Math.Round(FileCurSize / FileSize * 100, 0);
                        ShowPercent(_Precent);
                    }
                    Value = 1;
                }
            }
            catch(Exception err)
            {
                OutInfo(string.Format("异常消息：{0}，异常堆栈信息：{1}", err.Message, err.StackTrace));
                Value = 0;
                if (err.Message.IndexOf("The remote name could not be resolved") > -1)
                {
                    Value = -1;
                }
                else
                {
                    Value = 0;
                }
            }
            finally
            {
                if (ResponseStream != null)
                {
                    ResponseStream.Close();
                    ResponseStream.Dispose();
                }
                if (httpRequest != null)
                {
                    httpRequest.Abort();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
            ReplaceWithDownloaded(tempFileName, strFileName, Value);

            return Value;
        }

        /// <summary>
        /// 下载成功时用临时文件替换原文件，失败时删除临时文件
        /// </summary>
        private static void ReplaceWithDownloaded(string tempFileName, string strFileName, int Value)
        {
            if (Value == 1)
            {
                if (File.Exists(strFileName))
                    File.Delete(strFileName);
                File.Move(tempFileName, strFileName);
            }
            else
                File.Delete(tempFileName);
        }
        #endregion

        /// <summary>
        /// Set from the length of DiffList and shown in OutInfo messages.
        /// </summary>
        private int FileCount;
        private int FileCurCount;
        private string FileCurName;
        /// <summary>
        /// Sum of the server-reported size of every file queued in this run. It is the denominator
        /// of the progress percentage and is reset to 0 by StartDownload.
        /// </summary>
        private double FileSize;
        /// <summary>
        /// Bytes written so far across all downloads of the run. It is reset only at the start of
        /// StartDownload.
        /// </summary>
        private double FileCurSize;
        private string ProductsKey;
        private object sender;

        /// <summary>
        /// Deletes and recreates the file, then writes VersionStr as UTF-8. A null VersionStr
        /// writes no text, so CheckUpdate's ReadLine returns null and reports that an update is
        /// needed.
        /// </summary>
        private  void WriteVersionFile(string VersionFilePath,string VersionStr)
        {
            if (File.Exists(VersionFilePath))
                File.Delete(VersionFilePath);
            using (FileStream fs = new FileStream(VersionFilePath, FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    try
                    {
                        sw.Write(VersionStr);
                    }
                    catch
                    {
                        OutInfo("写入版本信息出错！");
                    }
                }
            }
        }

        /// <summary>
        /// Appends "[timestamp]Msg" to a per-day yyyyMMdd.log file in SyncLog, or in sCustomDirName
        /// when it is given, under the application base folder. The folder is created if missing.
        /// Write errors are ignored, but folder creation is outside the try.
        /// </summary>
        internal static void SaveLog(string Msg, string sCustomDirName)
        {
            String FilePath = String.Empty;
            if(String.IsNullOrEmpty(sCustomDirName))
            {
                FilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "SyncLog");
            }
            else
            {
                FilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, sCustomDirName);
            }
            
            if (!Directory.Exists(FilePath))
            {
                Directory.CreateDirectory(FilePath);
            }
            FilePath = String.Format("{0}\\{1}", FilePath, DateTime.Now.ToString("yyyyMMdd") + ".log");
            try
            {
                File.AppendAllText(FilePath, "[" + DateTime.Now.ToString() + "]" + Msg + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// 路径是否在exe目录之内
        /// </summary>
        private bool IsInBasicPath(string FilePath)
        {
            string Root = Path.GetFullPath(BasicPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(FilePath.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(Root, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when no product version file exists, meaning no run has finished with every file
        /// downloaded.
        /// </summary>
        public bool CheckSetUp()
        {
            if (File.Exists(VersionFilePath))
                return false;
            else
                return true;
        }

        /// <summary>
        /// True only when both the product and the router version files match the server. If either
        /// check fails, an update is needed.
        /// </summary>
        public bool CheckUpdate()
        {
            bool Update = CheckUpdate(GetCheckString,VersionFilePath);//检测修复文件是否是最新版本
            bool UpdateRouter = CheckUpdate(CheckRouterUrl, VersionRouterPath);
            if (!Update || !UpdateRouter)
                return false; 
            else
                return true;
        }

        //false表示需要更新，true表示不需要
        private bool CheckUpdate(string GetCheckString,string CheckUpdateFilePath)
        {
            Rwx.Comp.ResponseResult result;
            if (File.Exists(CheckUpdateFilePath))
            {
                result = GetUrlText(GetCheckString);
                if (!string.IsNullOrEmpty(result.ResponseData))
                {
                    using (StreamReader sr = new StreamReader(CheckUpdateFilePath))
                    {
                        string LocalStr = sr.ReadLine();
                        if (LocalStr != "" && LocalStr != null)
                        {
                            return LocalStr == result.ResponseData;
                        }
                        return false;
                    }
                }
                else
                    return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 开起修复
        /// </summary>
        public void StartDownload()
        {
            try
            {
                // Progress state is shared with DownloadFile, so it is reset before the first
                // chunk is counted.
                _Precent = 0;
                FileCurCount = 0;
                FileSize = 0;
                FileCurSize = 0;
                UpdateFileList UpdateList = new UpdateFileList();
                List<string> NeedCreateDir = new List<string>();
                OutInfo("正在从服务器获取信息...");
                Rwx.Comp.ResponseResult result;
                result = GetUrlText(GetUpdateUrl, Encoding.Default); 
                // Retries once on the backup host. ChangeUrl also switches the router URL used
                // below.
                if (result.CurrHttpStatuCode != HttpStatusCode.OK)
                {
                    ChangeUrl();
                    result = GetUrlText(GetUpdateUrl,Encoding.Default);
                }
                if (!string.IsNullOrEmpty(result.ResponseData))
                {
                    #region
                    UpdateFileList ufl = SoftRepairTool.Utils.JsonConverterV2.DeserializeObject<UpdateFileList>(result.ResponseData);
                    if (ufl != null && ufl.files != null && ufl.files.Count>0)
                    {
                        baseurl = ufl.baseurl;//需要修复的服务器上的地址
                        version = ufl.version;//覆盖版本文件
                        // dirs are relative to BasicPath and are created before any download.
                        foreach (string s in ufl.dirs)
                        {
                            NeedCreateDir.Add(s);//需要修复的路径
                        }
                        foreach (UpdateFile uf in ufl.files)
                        {
                            UpdateList.files.Add(uf);//需要修复的文件
                        }
                    }
                    else
                    {
                        OutInfo("获取的基础数据格式错误");
                    }
                    #endregion
                }
                else
                {
                    OutInfo(string.Format("获取基础数据失败，http错误码={0},错误消息：{1}",result.CurrHttpStatuCode.ToString(), result.GetFormatErrorTips()));
                }

                result = GetUrlText(GetRouterUrl);
                if (!string.IsNullOrEmpty(result.ResponseData))
                {
                    UpdateFileList ufl = SoftRepairTool.Utils.JsonConverterV2.DeserializeObject<UpdateFileList>(result.ResponseData);
                    if (ufl != null && ufl.files != null && ufl.files.Count>0)
                    {
                        RouterVersion = ufl.version;//覆盖版本文件
                        // One baseurl serves every download, router files included. The router
                        // list's address is used only when the product list did not set one.
                        if (baseurl == null)
                            baseurl = ufl.baseurl;//未取到产品列表时用路由器列表的地址
                        NeedCreateDir.Add(@"save\Routers\");//需要修复的路径
                        foreach (UpdateFile uf in ufl.files)
                        {
                            // The prefix puts router files under save\Routers, so CheckFileDiff
                            // hashes them there and they download there.
                            uf.filename = @"save\Routers\" + uf.filename;
                            UpdateList.files.Add(uf);//需要修复的文件
                        }
                    }
                    else
                    {
                        OutInfo("获取的Router数据格式错误");
                    }
                }
                else
                {
                    OutInfo(string.Format("获取Router信息失败，http错误码={0},错误消息：{1}", result.CurrHttpStatuCode.ToString(), result.GetFormatErrorTips()));
                }

                // Folders are made before downloading because the FileStream in DownloadFile
                // creates a file but not its missing parent folders.
                foreach (string s in NeedCreateDir)
                {
                    if (!Directory.Exists(Path.Combine(BasicPath, s)))
                        Directory.CreateDirectory(Path.Combine(BasicPath, s));
                }
                OutInfo("正在扫描本地文件..");
                //****扫描本地文件***//
                UpdateFileList DiffList = CheckFileDiff(UpdateList);
                foreach (UpdateFile uf in DiffList.files)
                {
                    // Adds up the server-reported sizes of only the queued files, so the
                    // percentage covers this run's work.
                    FileSize += uf.size;
                }
                FileCount = DiffList.files.Count;//需要下载的文件数量
                OutInfo(string.Format("检测出需要修复的文件数量：{0}个，总大小：{1}B", FileCount, FileSize));
                //****开始修复*****//
                string log="";
                bool AllDownloaded = true;
                foreach (UpdateFile uf in DiffList.files)
                {
                    FileCurCount++;
                    FileCurName = uf.filename;
                    string downloadlocalfilename = Path.Combine(BasicPath, uf.filename);
                    log = string.Format("正在修复第个{0}/{1}个文件：{2}", FileCurCount, DiffList.files.Count,uf.filename);
                    OutInfo(log);
                    SaveLog(log,"SyncLog");
                    // The remote copy is named by its hash plus ".file" under baseurl. A target
                    // outside BasicPath gets result 0 without any request being sent.
                    int downloadresult = IsInBasicPath(downloadlocalfilename) ? DownloadFile(downloadlocalfilename, Path.Combine(baseurl, uf.hash+".file")) : 0;
                    if (downloadresult == 0)
                    {
                        OutInfo(uf.filename + "下载失败！");
                    }
                    else if (downloadresult == -1)
                    {
                        OutInfo("请求下载api失败,请尝试修改你的dns");
                    }
                    // Any result other than 1, whether 0 or -1, stops both version files from
                    // being written.
                    if (downloadresult != 1)
                        AllDownloaded = false;
                }

                if (AllDownloaded)//有文件未修复时不写版本文件，下次检测仍需修复
                {
                    WriteVersionFile(VersionFilePath, version);
                    WriteVersionFile(VersionRouterPath, RouterVersion);
                }
                // Raised after the loop even when some files failed, and it passes the sender
                // given to the constructor.
                DownloadComplete(sender);
            }
            catch (Exception ex)
            {
                OutInfo(string.Format("错误：{0}", ex.Message));
                SaveLog(string.Format("异常消息：{0}，异常堆栈信息：{1},当前下载的文件：{2}", ex.Message, ex.StackTrace,FileCurName),null);
            }
        }

        /// <summary>
        /// 下载数据类
        /// </summary>
        public class UpdateFileList
        {
            public List<string> dirs{ get; set; }
            public string version { get; set; }
            public string versionstr { get; set; }
            public string log { get; set; }
            public string mustrestart { get; set; }
            public string baseurl { get; set; }
            public List<UpdateFile> files = new List<UpdateFile>();
        }
        /// <summary>
        /// hash is used both to compare against the local MD5 and to name the remote file. size is
        /// summed into FileSize.
        /// </summary>
        public class UpdateFile
        {
            public string filename { get; set; }
            public string hash { get; set; }
            public string remode { get; set; }
            public double size { get; set; }
        }

        int _Precent;
        /// <summary>
        /// The download loops write _Precent directly, so PropertyChanged fires only when a new
        /// value is assigned through this setter.
        /// </summary>
        public int Precent
        {
            set
            {
                if (_Precent != value)
                {
                    _Precent = value;
                    if (PropertyChanged != null)
                    {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("Precent"));
                    }
                     
                }
            }
            get
            {
                return _Precent;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }


}
