/*
 * Brings an installed application up to date and then either launches it or registers a coupon
 * code for it. It reads a local manifest, then downloads and parses a remote configuration, a
 * folder configuration and a file list, each into a field that later steps read. Work runs these
 * steps in order and checks Status between them, so an Error raised by one step skips the steps
 * after it. Stale files are downloaded into a temp folder and merged into the installation
 * directory. Progress only rises through OnProgressChanged, and each download is made blocking by
 * waiting on a monitor that the completion handler pulses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TIR_Loader.Xml;
using System.Text.RegularExpressions;
using Ionic.Zip;
using TIR_Loader.Debug;
using TIR_Loader.Web;
using System.Net;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;

namespace TIR_Loader
{
    public class Loader
    {
        /// <summary>
        /// FileInfo resolves this relative name against the process's current directory when the
        /// parameterless constructor uses it.
        /// </summary>
        public const String DefaultConfigFile = "update.xml";
        #region Params
        /// <summary>
        /// Returns the folder where fetched config copies are saved; when no callback is given to
        /// Work, ApplicationPath falls back to the current directory.
        /// </summary>
        public delegate string GetApplicationPathDelegate();
        public delegate void OnStatusChangedDelegate(LoaderStatus currentStatus, String message);
        public delegate void OnProgressChangedDelegate(Int32 value);
        public delegate void OnTitleReceivedDelegate(String title, String label1text, String label2text);
        /// <summary>
        /// Raised only when the bucket name is non-empty (see vmRaiseOnAmazonInfoReceived).
        /// </summary>
        public delegate void OnAmazonInfoReceivedDelegate(String AWSAccessKey, String AWSSecretKey, String BucketName);
        /// <summary>
        /// Holds the status from the most recent vmRaiseOnStatusChanged call; Work reads it between
        /// steps to decide whether to go on.
        /// </summary>
        public LoaderStatus Status { get; private set; }
        public String LastMessage { get; private set; }
        /// <summary>
        /// Percentage from 0 to 100 that never decreases, because vmRaiseOnProgressChanged drops
        /// any value not above the current one.
        /// </summary>
        public Int32 CurrentProgress { get; private set; }
        public static bool IsLinux
        {
            get
            {
                PlatformID p = Environment.OSVersion.Platform;
                // True for the Unix and MacOSX platform values and for a raw value of 128, so the
                // chmod steps below also run on macOS.
                return (p == PlatformID.Unix) || ((int)p == 128) || (p == PlatformID.MacOSX);
            }
        }
        #endregion
        #region Private
        private readonly FileInfo _localConfigFile;
        /// <summary>
        /// Left null when the config file does not exist; the first use in FetchRemoteConfig then
        /// throws, and Work reports that as Crash.
        /// </summary>
        private readonly Manifest _localConfig;
        private RemoteConfig _remoteConfig;
        private FolderConfig _folderConfig;
        /// <summary>
        /// Filled by FetchFileList and walked by UpdateFilesToTemp; each Jar entry gives a relative
        /// path, name, CRC string, length string and unpack flag.
        /// </summary>
        private FileList _fileList;
        private GetApplicationPathDelegate _getApplicationPathDelegate;
        /// <summary>
        /// Name of the file that vmRegisterApplication writes the server response into, inside a
        /// TIR8_Data folder under the installation directory.
        /// </summary>
        public const string cFileNameSchoolINI = "school.ini";
        private String ApplicationPath
        {
            get
            {
                if(_getApplicationPathDelegate != null)
                    return _getApplicationPathDelegate();
                return Environment.CurrentDirectory;
            }
        }
        #endregion
        #region Events
        public event OnTitleReceivedDelegate OnTitleReceived;
        public event OnAmazonInfoReceivedDelegate OnAmazonInfoReceived;
        public event OnStatusChangedDelegate OnStatusChanged;
        public event OnProgressChangedDelegate OnProgressChanged;
        #endregion
        #region Constructor
        public Loader() : this(new FileInfo(DefaultConfigFile)) { }
        /// <summary>
        /// Status events raised here reach no subscriber, because handlers can only be attached
        /// after construction; Status and LastMessage still record the outcome.
        /// </summary>
        public Loader(FileInfo configFile)
        {
            vmRaiseOnStatusChanged(LoaderStatus.Loading, String.Format("Loading configuration from '{0}'", configFile.FullName));
            CurrentProgress = 0;
            _localConfigFile = configFile;
            Log.Write("Loaded.");
            Log.Write("Initializing using file '{0}'.", configFile.FullName);
            if(configFile.Exists)
            {
                String content = File.ReadAllText(configFile.FullName);
                _localConfig = new Manifest(content);
            }
            else
            {
                vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Config file '{0}' does not exist, stopping.", configFile.FullName));
                Log.Write("Config file '{0}' does not exist, stopping.", configFile.Name);
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// cleverCode is forwarded to the launched program after -cl; a non-empty codeToRegister
        /// switches from update-and-launch to coupon registration; callback is stored first so
        /// every later ApplicationPath read uses it.
        /// </summary>
        public void Work(string cleverCode, string codeToRegister = null, GetApplicationPathDelegate callback = null)
        {
            try
            {
                _getApplicationPathDelegate = callback;
                Log.Write("Work starting.");
                vmRaiseOnStatusChanged(LoaderStatus.Prepare, "Preparing Loader for work.");
                // Must run first: every later step, including registration, reads keys from
                // _remoteConfig.
                FetchRemoteConfig();
                if(Status != LoaderStatus.Error)
                {
                    // Each finished fetch step adds 10 points, so a clean run reaches 30 before
                    // UpdateFilesToTemp adds up to 50 more.
                    vmRaiseOnProgressChanged(CurrentProgress + 10);
                    FetchFolderConfig();
                }
                // Registration still needs the remote and folder configs fetched above, since it
                // reads the server keys and LHSS_INSTALLATION_DIR.
                if(String.IsNullOrEmpty(codeToRegister))
                {
                    if(Status != LoaderStatus.Error)
                    {
                        vmRaiseOnProgressChanged(CurrentProgress + 10);
                        FetchFileList();
                    }
                    if(Status != LoaderStatus.Error)
                    {
                        vmRaiseOnProgressChanged(CurrentProgress + 10);
                        UpdateFilesToTemp();
                    }
                    // A Warning status also blocks the launch, not only Error and Crash.
                    if((Status != LoaderStatus.Error) && (Status != LoaderStatus.Crash) && (Status != LoaderStatus.Warning))
                    {
                        vmRaiseOnStatusChanged(LoaderStatus.Completed, "Launching TIR and uploading logs...");
                        if(!String.IsNullOrEmpty(_localConfig.StartupFile))
                        {
                            // The program is started only when StartupFile contains the
                            // LHSS_INSTALLATION_DIR token; any other non-empty value launches
                            // nothing and logs nothing.
                            if(_localConfig.StartupFile.Contains("LHSS_INSTALLATION_DIR"))
                            {
                                // Find returns null for a missing key, and reading Text then
                                // throws, which the outer catch turns into Crash.
                                String installationDir = Environment.ExpandEnvironmentVariables(_folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_INSTALLATION_DIR").Text);
                                String exe = _localConfig.StartupFile.Replace("LHSS_INSTALLATION_DIR", installationDir);
                                String userLauncher = String.Empty;
                                if(!String.IsNullOrEmpty(_localConfig.LauncherFile))
                                {
                                    if(_localConfig.LauncherFile.Contains("LHSS_USER_DIR"))
                                    {
                                        String userDir = Environment.ExpandEnvironmentVariables(_folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_USER_DIR").Text);
                                        userLauncher = _localConfig.LauncherFile.Replace("LHSS_USER_DIR", userDir);
                                    }
                                    else
                                    {
                                        userLauncher = Environment.ExpandEnvironmentVariables(_localConfig.LauncherFile);
                                    }
                                }
                                // Forwards the loader's own arguments, each in double quotes. For
                                // example, arguments a and b, cleverCode X and launcher /u/l give
                                // "a" "b" -cl "X" -u "/u/l".
                                String[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                                String arguments = String.Join(" ", args.Select(a => String.Format("\"{0}\"", a)));
                                if(!String.IsNullOrEmpty(cleverCode))
                                    arguments += String.Format(" -cl \"{0}\"", cleverCode);
                                if(!String.IsNullOrEmpty(userLauncher))
                                    arguments += String.Format(" -u \"{0}\"", userLauncher);
                                Process.Start(exe, arguments);
                            }
                        }
                        else
                        {
                            Log.Write("Error load application 'StartupFile' in config is empty.");
                        }
                    }
                }
                else
                {
                    vmRegisterApplication(codeToRegister);
                }
                Log.Write("Work ending.");
            }
            catch(Exception ex)
            {
                Log.Write(ex.ToString());
                vmRaiseOnStatusChanged(LoaderStatus.Crash, ex.Message);
            }
        }
        #endregion
        #region Funcs
        private void FetchRemoteConfig()
        {
            Uri uri = new Uri(_localConfig.RemoteConfigUri);
            Log.Write("Fetching '{0}'.", uri.AbsoluteUri);
            String fileName = Path.GetFileName(uri.LocalPath);
            vmRaiseOnStatusChanged(LoaderStatus.Prepare, String.Format("Fetching '{0}'.", fileName));
            // Retry count, retry pause and timeout are in the units Fetch expects; the same
            // settings are used for all three config downloads.
            Fetch fetch = new Fetch { Retries = 1, RetrySleep = 30000, Timeout = 30000 };
            fetch.Load(uri.AbsoluteUri);
            if(fetch.Success)
            {
                String xml = Encoding.UTF8.GetString(fetch.ResponseData);
                String newFile = Path.Combine(ApplicationPath, fileName);
                _remoteConfig = new RemoteConfig(xml);
                if(!_remoteConfig.InitSuccess)
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Error init remote config from xml '{0}'", newFile));
                else
                {
                    // Each of these six keys must be present: a missing one makes Find return null
                    // and the Text read throw.
                    String title = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "title").Text;
                    String label1text = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "label1text").Text;
                    String label2text = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "label2text").Text;
                    vmRaiseOnTitleReceived(title, label1text, label2text);
                    String awsaccesskey = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "AWSAccessKey").Text;
                    String awssecretkey = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "AWSSecretKey").Text;
                    String bucketname = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "bucketName").Text;
                    vmRaiseOnAmazonInfoReceived(awsaccesskey, awssecretkey, bucketname);
                }
                // The copy is written even when parsing reported failure, because this line sits
                // outside the else branch.
                _remoteConfig.Write(newFile);
            }
            else
            {
                // With no response or an empty status description, a generic message is raised and
                // nothing is logged.
                if(fetch.Response == null || String.IsNullOrEmpty(fetch.Response.StatusDescription))
                {
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch remote config error: {0}", "download error"));
                    return;
                }

                Log.Write("Fetch remote config error: {0}", fetch.Response.StatusDescription);
                vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch remote config error: {0}", fetch.Response.StatusDescription));
            }
        }
        /// <summary>
        /// Joined as user:password, Base64-encoded and sent as HTTP Basic credentials by
        /// vmRegisterApplication.
        /// </summary>
        public static String cUserNameDefault = "null_null_null";
        public static String cPasswordDefault = "<password>";
        /// <summary>
        /// Posts a computer record with the coupon to the server's reservecoupon endpoint and saves
        /// the response body as school.ini under the installation directory. A missing key, an HTTP
        /// failure status (GetResponse throws) or a file error raises an exception that Work
        /// reports as Crash.
        /// </summary>
        public void vmRegisterApplication(string aNumberCoupon)
        {
            Entry serverTag = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "server");
            if(serverTag == null || String.IsNullOrEmpty(serverTag.Text)) throw new Exception("RemoteConfig file dooes not contaion key 'server'");
            String serverAddress = serverTag.Text;
            Entry reserveCouponTag = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "reservecoupon");
            if(reserveCouponTag == null || String.IsNullOrEmpty(reserveCouponTag.Text)) throw new Exception("RemoteConfig file dooes not contaion key 'reservecoupon'");
            String apiPath = reserveCouponTag.Text;
            string requestUri = String.Format("{0}/{1}", serverAddress, apiPath);
            // Dashes are removed before sending; for example, AB-12-CD becomes AB12CD.
            aNumberCoupon = aNumberCoupon.Replace("-", String.Empty);
            VComputerScheme vComputer = new VComputerScheme();
            vComputer.Isactive = "true";
            vComputer.Updated_by = "0";
            vComputer.Coupon = aNumberCoupon;
            vComputer.Id = "0";
            vComputer.Host = Environment.MachineName;
            vComputer.Java = Environment.OSVersion.VersionString;
            vComputer.Os = Environment.OSVersion.Platform.ToString();
            vComputer.Username = Environment.UserName;
            vComputer.ReservationDate = DateTime.Now.ToString();
            vComputer.Status = "0";
            // Declares the ns2 and ns3 prefixes that the serializer uses for the computer and
            // school namespaces in the posted XML.
            XmlSerializerNamespaces vSerializerNames = new XmlSerializerNamespaces();
            vSerializerNames.Add("ns2", "http://welnomex.com/lhss/computer");
            vSerializerNames.Add("ns3", "http://welnomex.com/lhss/school");
            string credentials = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(cUserNameDefault + ":" + cPasswordDefault));
            String xmlPost = XmlSerializeToStringUTF8(vComputer, vSerializerNames);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
            byte[] data = Encoding.UTF8.GetBytes(xmlPost);
            request.Method = "POST";
            request.ContentType = "application/xml";
            request.ContentLength = data.Length;
            // HttpRequestHeader.Authorization.ToString() yields the header name Authorization.
            request.Headers.Add(HttpRequestHeader.Authorization.ToString(), "Basic " + credentials);
            using(var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            String responseString;
            using(var response = (HttpWebResponse)request.GetResponse())
            using(var reader = new StreamReader(response.GetResponseStream()))
                responseString = reader.ReadToEnd();
            // Requires FetchFolderConfig to have set _folderConfig with an LHSS_INSTALLATION_DIR
            // key.
            string installerDir = Environment.ExpandEnvironmentVariables(_folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_INSTALLATION_DIR").Text);
            installerDir = Path.Combine(installerDir, "TIR8_Data");
            if(!Directory.Exists(installerDir))
                Directory.CreateDirectory(installerDir);
            string filePath = string.Format("{0}/{1}", installerDir, cFileNameSchoolINI);
            // The response body is written verbatim and overwrites any existing file.
            File.WriteAllText(filePath, responseString);
            Log.Write("Application Code Registered sucessfully! File '{0}' created!", filePath);
        }
        /// <summary>
        /// Serializes through a memory stream and decodes the bytes as UTF-8. Custom namespace
        /// prefixes are used only when nameSpaces is given.
        /// </summary>
        public static String XmlSerializeToStringUTF8(object objectInstance, XmlSerializerNamespaces nameSpaces = null)
        {
            string xmlizedString = string.Empty;
            var xs = new XmlSerializer(objectInstance.GetType());
            using(var memoryStream = new MemoryStream())
            {
                if(nameSpaces != null)
                    xs.Serialize(memoryStream, objectInstance, nameSpaces);
                else
                    xs.Serialize(memoryStream, objectInstance);
                xmlizedString = new UTF8Encoding().GetString(memoryStream.ToArray());
            }
            return xmlizedString;
        }
        /// <summary>
        /// Follows the same download, parse and save pattern as FetchRemoteConfig, using the URL in
        /// the remote config's FOLDER_CONFIG_WIN key; the result supplies the LHSS_* directory keys
        /// read by the later steps.
        /// </summary>
        private void FetchFolderConfig()
        {
            String remoteFolderConfigFile = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "FOLDER_CONFIG_WIN").Text;
            Uri uri = new Uri(remoteFolderConfigFile);
            Log.Write("Fetching '{0}'.", uri.AbsoluteUri);
            String fileName = Path.GetFileName(uri.LocalPath);
            vmRaiseOnStatusChanged(LoaderStatus.Prepare, String.Format("Fetching '{0}'.", fileName));
            Fetch fetch = new Fetch { Retries = 1, RetrySleep = 30000, Timeout = 30000 };
            fetch.Load(uri.AbsoluteUri);
            if(fetch.Success)
            {
                String xml = Encoding.UTF8.GetString(fetch.ResponseData);
                String newFile = Path.Combine(ApplicationPath, fileName);
                _folderConfig = new FolderConfig(xml);
                if(!_folderConfig.InitSuccess)
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Error init folder config from xml '{0}'", newFile));
                // Saved even when parsing failed, as in FetchRemoteConfig.
                _folderConfig.Write(newFile);
            }
            else
            {
                if(fetch.Response == null || String.IsNullOrEmpty(fetch.Response.StatusDescription))
                {
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch remote config error: {0}", "download error"));
                    return;
                }

                Log.Write("Fetch folder config error: {0}", fetch.Response.StatusDescription);
                vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch remote config error: {0}", fetch.Response.StatusDescription));
            }
        }
        private void FetchFileList()
        {
            String server = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "server").Text;
            String applicationcodebase = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "applicationcodebase").Text;
            Uri uri = new Uri(String.Format("{0}{1}/jarList.xml", server, applicationcodebase));
            Log.Write("Fetching '{0}'.", uri.AbsoluteUri);
            String fileName = Path.GetFileName(uri.LocalPath);
            vmRaiseOnStatusChanged(LoaderStatus.Prepare, String.Format("Fetching '{0}'.", fileName));
            Fetch fetch = new Fetch { Retries = 1, RetrySleep = 30000, Timeout = 30000 };
            fetch.Load(uri.AbsoluteUri);
            if(fetch.Success)
            {
                String xml = Encoding.UTF8.GetString(fetch.ResponseData);
                String newFile = Path.Combine(ApplicationPath, fileName);
                _fileList = new FileList(xml);
                if(!_fileList.InitSuccess)
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Error init file list from xml '{0}'", newFile));
                _fileList.Write(newFile);
            }
            else
            {
                if(fetch.Response == null || String.IsNullOrEmpty(fetch.Response.StatusDescription))
                {
                    vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch remote config error: {0}", "download error"));
                    return;
                }

                Log.Write("Fetch file list error: {0}", fetch.Response.StatusDescription);
                vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch file list error: {0}", fetch.Response.StatusDescription));
            }
        }
        /// <summary>
        /// Total of all Length values in the file list; the divisor for the update share of the
        /// progress bar.
        /// </summary>
        private long _totalUpdateFileLength = 0;
        /// <summary>
        /// Bytes of files already handled (up to date or downloaded); HandleDownloadProgress adds
        /// the in-flight bytes to it.
        /// </summary>
        private long _localUpdateFileProgress = 0;
        /// <summary>
        /// Number of progress points the file update phase covers.
        /// </summary>
        private const int cPercent = 50;
        /// <summary>
        /// Progress value when the update phase began, used as the base that the update share is
        /// added to.
        /// </summary>
        private int _localCurrentProgress = 0;
        /// <summary>
        /// For each listed file, compares the CRC of the installed copy and downloads only stale or
        /// missing files into the temp folder, keeping their relative paths. It unpacks flagged
        /// zips there, then merges the temp folder into the installation directory and deletes the
        /// temp folder. A download or unpack failure sets Error and stops the loop; the merge is
        /// then skipped, but the temp folder is still deleted.
        /// </summary>
        private void UpdateFilesToTemp()
        {
            vmRaiseOnStatusChanged(LoaderStatus.Updating, "Updating out of date files.");
            CRC.Crc32 crc32 = new CRC.Crc32();
            String server = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "server").Text;
            String applicationcodebase = _remoteConfig.ConfigProperties.Entry.Find(p => p.Key == "applicationcodebase").Text;
            String installationDir = Environment.ExpandEnvironmentVariables(_folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_INSTALLATION_DIR").Text);

            if(!Directory.Exists(installationDir))
                Directory.CreateDirectory(installationDir);
            String userDir = Environment.ExpandEnvironmentVariables(_folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_USER_DIR").Text);
            if(!Directory.Exists(userDir))
                Directory.CreateDirectory(userDir);
            // Only the LHSS_USER_DIR token is substituted in this value; it is not passed through
            // ExpandEnvironmentVariables.
            String tempDir = _folderConfig.ConfigProperties.Entry.Find(p => p.Key == "LHSS_INSTALLATION_TEMP").Text;
            if(tempDir.Contains("LHSS_USER_DIR"))
                tempDir = tempDir.Replace("LHSS_USER_DIR", userDir);
            if(!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);
            _localCurrentProgress = CurrentProgress;
            // An empty Length counts as 0; a non-numeric one makes long.Parse throw, which ends as
            // Crash.
            _totalUpdateFileLength = _fileList.Files.Jar.Sum(f => string.IsNullOrEmpty(f.Length) ? 0 : long.Parse(f.Length));
            _localUpdateFileProgress = 0;
            foreach(Jar jar in _fileList.Files.Jar)
            {
                String updateFilePath = (jar.Path == null ? String.Empty : jar.Path);
                String updateFileName = jar.Name;
                String updateCRC = jar.Crc;
                long updateFileLength = string.IsNullOrEmpty(jar.Length) ? 0 : long.Parse(jar.Length);
                bool bShouldUnpack = jar.Unpack;
                bool bFileIsUpToDate = false;
                // With an empty Path this is just the name, so the file sits directly in the
                // installation or temp folder.
                String updatePath = Path.Combine(updateFilePath, updateFileName);
                String currentUpdateFile = Path.Combine(installationDir, updatePath);
                if(File.Exists(currentUpdateFile))
                {
                    // The comparison is an exact string match, so the list's CRC text must have
                    // the same format and letter case as ComputeChecksumStr returns.
                    String checksum = crc32.ComputeChecksumStr(File.ReadAllBytes(currentUpdateFile));
                    if(updateCRC == checksum) bFileIsUpToDate = true;
                }
                if(bFileIsUpToDate)
                {
                    vmRaiseOnStatusChanged(LoaderStatus.Updating, String.Format("File '{0}' is up to date.", updateFileName));
                    Log.Write("File '{0}' is up to date.", updateFileName);
                    // Up-to-date files still count toward progress, so skipping them moves the bar
                    // forward.
                    _localUpdateFileProgress += updateFileLength;
                }
                else
                {
                    String updateFileUri = String.Format("{0}{1}/{2}/{3}", server, applicationcodebase, updateFilePath, updateFileName);
                    Log.Write("Fetching '{0}'.", updateFileUri);
                    vmRaiseOnStatusChanged(LoaderStatus.Updating, String.Format("Fetching '{0}'.", updateFileName));
                    Stopwatch stopWatch = Stopwatch.StartNew();
                    FileInfo fi = new FileInfo(Path.Combine(tempDir, updatePath));
                    if(!Directory.Exists(fi.DirectoryName))
                        Directory.CreateDirectory(fi.DirectoryName);
                    DownloadFile(new Uri(updateFileUri), fi.FullName);
                    stopWatch.Stop();
                    Log.Write("Fetch Time Elapsed milliseconds: '{0}'.", stopWatch.ElapsedMilliseconds);
                    // Read right after the blocking DownloadFile returns; HandleDownloadComplete
                    // sets it when the download reports an error.
                    if(_fileDownloadError)
                    {
                        Log.Write("Fetch failed.");
                        vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Fetch file '{0}' failed.", updateFileName));
                        break;
                    }
                    _localUpdateFileProgress += updateFileLength;
                    if(bShouldUnpack)
                    {
                        // The pattern is not anchored, so any name containing .zip matches; for
                        // example, a.zip.bak matches too.
                        if(Regex.IsMatch(updateFileName, @"\.zip"))
                        {
                            try
                            {
                                var zipFile = fi.FullName;

                                Log.Write("Unpacking file: {0}", zipFile);

                                // Entries are extracted next to the archive in the temp folder.
                                // The archive itself stays there and is merged into the
                                // installation directory too, so on the next run its CRC matches
                                // and it is not downloaded again.
                                using(ZipFile zip = new ZipFile(zipFile))
                                {
                                    foreach(ZipEntry zipEntry in zip)
                                    {
                                        String outputPath = Path.Combine(fi.DirectoryName, zipEntry.FileName);

                                        // Rejects entries whose resolved path leaves the archive's
                                        // folder, such as ../x; the throw goes to the catch below
                                        // and fails the whole unpack.
                                        if(!IsPathInside(fi.DirectoryName, outputPath))
                                            throw new InvalidDataException(String.Format("Zip entry '{0}' is outside the target folder.", zipEntry.FileName));

                                        // Directory entries are only created; their files arrive
                                        // as separate entries.
                                        if(zipEntry.IsDirectory)
                                        {
                                            Directory.CreateDirectory(outputPath);
                                            continue;
                                        }

                                        zipEntry.Extract(fi.DirectoryName, ExtractExistingFileAction.OverwriteSilently);

                                        if(!IsLinux) continue;
                                        // Only entries inside an .app/Contents/MacOS folder are
                                        // marked executable, and only when IsLinux is true.
                                        if(!zipEntry.FileName.Contains(".app/Contents/MacOS")) continue;
                                        ProcessStartInfo chmodInfo = new ProcessStartInfo { FileName = "chmod", Arguments = "+x '" + EscapeSingleQuoted(outputPath) + "'" };
                                        Process chmodp = new Process { StartInfo = chmodInfo };
                                        chmodp.Start();
                                        chmodp.WaitForExit();
                                        chmodp.Close();
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                // The downloaded archive is removed, Error is raised and the loop
                                // stops, so files later in the list are not processed.
                                File.Delete(fi.FullName);
                                Log.Write("Unpack failed: {0}", ex.ToString());
                                vmRaiseOnStatusChanged(LoaderStatus.Error, String.Format("Unpack failed: {0}", ex.Message));
                                break;
                            }
                        }
                    }
                }
                // Worked example: total 1000, handled 250 and cPercent 50 give 12.5, truncated to
                // 12; with a base of 30 the reported progress is 42.
                Double percentage = (Double)_localUpdateFileProgress / _totalUpdateFileLength * cPercent;
                vmRaiseOnProgressChanged(_localCurrentProgress + (Int32)percentage);
            }
            // Reached after the loop whether it finished or stopped early; 90 overrides the 80 the
            // update phase can reach at most.
            vmRaiseOnProgressChanged(90);
            if(IsLinux && !String.IsNullOrEmpty(installationDir))
            {
                Log.Write("Giving Linux permissions before merge for installation folder: {0}", installationDir);
                // Permissions are applied before the merge, so existing installed files can be
                // overwritten, and again after it for the newly copied files.
                vmGiveLinuxPermissions(installationDir);
            }
            if(Status != LoaderStatus.Error)
                MergeFolders(new DirectoryInfo(tempDir), new DirectoryInfo(installationDir));
            if(IsLinux && !String.IsNullOrEmpty(installationDir))
            {
                Log.Write("Giving Linux permissions after merge for installation folder: {0}", installationDir);
                vmGiveLinuxPermissions(installationDir);
            }
            vmRaiseOnProgressChanged(96);
            // The temp folder is removed even after an error, so a later run downloads everything
            // stale again.
            if(Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);

        }
        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators. A path counts as
        /// inside only if it equals the base or starts with the base plus a separator. For example,
        /// base /t/a rejects /t/ab/x because /t/a/ is required. The comparison ignores case.
        /// </summary>
        private static bool IsPathInside(String baseDir, String path)
        {
            String fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            String fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return String.Equals(fullPath, fullBase, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Replaces each single quote with the sequence that closes, escapes and reopens a
        /// single-quoted shell string; for example, it's becomes it'\''s, and null becomes empty.
        /// </summary>
        private static String EscapeSingleQuoted(String value)
        {
            return value == null ? String.Empty : value.Replace("'", "'\\''");
        }
        /// <summary>
        /// Runs chmod -R 777 on the folder and logs its standard output. Standard output is read to
        /// the end before the exit check, so Kill is only reached if the process is still running
        /// after closing its output. Failures are logged only and never change Status.
        /// </summary>
        private void vmGiveLinuxPermissions(String directory)
        {
            try
            {
                ProcessStartInfo chFolderPermissionInfo = new ProcessStartInfo { FileName = "chmod", Arguments = "-R 777 '" + EscapeSingleQuoted(directory) + "'", UseShellExecute = false, RedirectStandardInput = false, RedirectStandardOutput = true };
                Process chFolderPermissionProcess = new Process { StartInfo = chFolderPermissionInfo };
                chFolderPermissionProcess.Start();
                var output = chFolderPermissionProcess.StandardOutput;

                var outputString = output.ReadToEnd();
                if(!chFolderPermissionProcess.HasExited)
                {
                    chFolderPermissionProcess.Kill();
                }
                output.Close();
                chFolderPermissionProcess.Close();
                Log.Write("CHMOD Output: {0}", outputString);
            }
            catch(Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }
        /// <summary>
        /// Set by HandleDownloadComplete when a download reports an error and read by
        /// UpdateFilesToTemp after each DownloadFile call; nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool _fileDownloadError = false;
        /// <summary>
        /// Turns WebClient's async download into a blocking call. The lock object is passed as
        /// UserState; Monitor.Wait releases it and sleeps until HandleDownloadComplete locks the
        /// same object and pulses it. For this to return, the completion event must run on a thread
        /// other than the waiting one.
        /// </summary>
        public void DownloadFile(Uri uri, string destination)
        {
            using(WebClient wc = new WebClient())
            {
                wc.DownloadProgressChanged += HandleDownloadProgress;
                wc.DownloadFileCompleted += HandleDownloadComplete;

                var syncObject = new object();
                lock(syncObject)
                {
                    wc.DownloadFileAsync(uri, destination, syncObject);
                    //This would block the thread until download completes
                    System.Threading.Monitor.Wait(syncObject);
                }
            }
        }
        /// <summary>
        /// Records a failure before pulsing, so the flag is already set when the waiting
        /// DownloadFile wakes up.
        /// </summary>
        public void HandleDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            lock(e.UserState)
            {
                if(e.Error != null)
                {
                    _fileDownloadError = true;
                    Log.Write(string.Format("File download failed: '{0}'", e.Error));
                }
                //releases blocked thread
                System.Threading.Monitor.Pulse(e.UserState);
            }
        }
        /// <summary>
        /// Adds the bytes received for the current file to the bytes already handled, then scales
        /// them the same way as UpdateFilesToTemp, so the bar moves during a single large download.
        /// </summary>
        public void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs args)
        {
            long totalProgress = _localUpdateFileProgress + args.BytesReceived;
            Double percentage = (Double)totalProgress / _totalUpdateFileLength * cPercent;
            vmRaiseOnProgressChanged(_localCurrentProgress + (Int32)percentage);
        }
        /// <summary>
        /// Recursively copies every file from source into target, overwriting files of the same
        /// name. Files present only in target are left in place. Subfolders are created as needed
        /// before recursing.
        /// </summary>
        public static void MergeFolders(DirectoryInfo source, DirectoryInfo target)
        {
            if(!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach(FileInfo fi in source.GetFiles())
            {
                // The log line always uses a backslash separator, whatever the platform.
                Log.Write(@"Copying {0}\{1}", target.FullName, fi.Name);
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            }

            foreach(DirectoryInfo dir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(dir.Name);

                MergeFolders(dir, nextTargetSubDir);
            }
        }
        /// <summary>
        /// Status is stored before the event fires, so handlers and Work see the new value. Error,
        /// Crash and Completed also force progress to 100.
        /// </summary>
        private void vmRaiseOnStatusChanged(LoaderStatus currentStatus, String lastMessage = "")
        {
            Status = currentStatus;
            LastMessage = lastMessage;

            OnStatusChanged?.Invoke(Status, LastMessage);

            if((Status == LoaderStatus.Error) || (Status == LoaderStatus.Crash) || (Status == LoaderStatus.Completed))
                vmRaiseOnProgressChanged(100);
        }
        /// <summary>
        /// Values not above CurrentProgress are dropped without raising the event; for example,
        /// after 96 a call with 90 does nothing.
        /// </summary>
        private void vmRaiseOnProgressChanged(Int32 value)
        {
            if(CurrentProgress < value)
            {
                CurrentProgress = value;
                OnProgressChanged?.Invoke(CurrentProgress);
            }
        }

        private void vmRaiseOnTitleReceived(string title, string label1text, string label2text)
        {
            OnTitleReceived?.Invoke(title, label1text, label2text);
        }
        /// <summary>
        /// Subscribers are not called when the bucket name is null or empty.
        /// </summary>
        private void vmRaiseOnAmazonInfoReceived(string AWSAccessKey,string AWSSecretKey,string BucketName)
        {
            if(OnAmazonInfoReceived != null && !string.IsNullOrEmpty(BucketName))
                OnAmazonInfoReceived(AWSAccessKey, AWSSecretKey, BucketName);
        }
        #endregion
    }
}
