/*
 * Produces and reads version manifests. Build walks a directory tree and skips excluded names and
 * extensions. It hashes each remaining file with MD5, raises progress events, and writes the
 * manifest into the root folder. LoadLocal reads that manifest back from disk, and LoadServer
 * downloads the same file from a server. Both parse each line with FileVersion.CreateFileVersion,
 * which produces FileVersionList objects that can be compared with each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net;

namespace SoftUpdater.Core
{
    public class FileVersionListBuilder
    {
        /// <summary>
        /// Receives the number of files found before filtering, so FileGet can fire fewer times
        /// than this count.
        /// </summary>
        public event Action<int> MaxValueGet;
        public event Action<string> FileGet;
        public event Action<FileVersionList> BuildOk;

        /// <summary>
        /// Extensions are matched on the lowercased name, so ".PDB" is excluded as well.
        /// </summary>
        private static readonly string[] noDownloadFileExts = new string[] { ".db", ".pdb" };
        /// <summary>
        /// Names are compared in lowercase. The manifest itself is listed here so that a rebuild
        /// does not hash its own previous output.
        /// </summary>
        private static readonly string[] noDownloadFiles = new string[] { "softupdater2.exe", "lastlogin.config", VersionBehavior.VersionFileName.ToLower() };
        
        public void Build(string rootPath)
        {
            var md5 = MD5.Create();
            var pathNames = Directory.GetFiles(rootPath, "*.*", SearchOption.AllDirectories);
            if (MaxValueGet != null) MaxValueGet(pathNames.Length);
            
            var fileVersionList = new FileVersionList();
            foreach (var pathName in pathNames)
            {
                var fileVersion = new FileVersion();
                fileVersion.FileName = Path.GetFileName(pathName);
                if (string.IsNullOrEmpty(fileVersion.FileName)) { continue; }
                if (noDownloadFiles.Contains(fileVersion.FileName.ToLower())) { continue; }
                
                var fileExt = Path.GetExtension(fileVersion.FileName.ToLower());
                if (!string.IsNullOrEmpty(fileExt) && noDownloadFileExts.Contains(fileExt)) { continue; }

                // Example: with rootPath "C:\app\" and file "C:\app\bin\a.dll", trimming gives
                // "C:\app", and removing that from "C:\app\bin" leaves "\bin". Files directly in
                // the root get "".
                fileVersion.PathName = Path.GetDirectoryName(pathName).Replace(Path.TrimEndingDirectorySeparator(rootPath), "");
                // The stream is closed in finally so the file handle is released even if hashing
                // throws.
                FileStream file = new FileStream(pathName, FileMode.Open, FileAccess.Read);
                byte[] md5Result;
                try
                {
                    md5Result = md5.ComputeHash(file);
                }
                finally
                {
                    file.Close();
                }
                string md5Text = "";
                // Each byte becomes two lowercase hex digits, so MD5's 16 bytes give a
                // 32-character string.
                for (int i = 0; i < md5Result.Length; i++)
                {
                    md5Text += md5Result[i].ToString("x2");
                }
                fileVersion.Md5 = md5Text;

                fileVersionList.List.Add(fileVersion);
                if (FileGet != null) FileGet(pathName);
            }
            // BuildOk fires before Save, so a handler gets the list while the manifest file may
            // not exist yet.
            if (BuildOk != null) BuildOk(fileVersionList);
            fileVersionList.Save(Path.Combine(rootPath, VersionBehavior.VersionFileName));
        }

        //获取本地版本列表
        public FileVersionList LoadLocal(string rootPath)
        {
            // A missing manifest yields an empty list rather than an error. Lines that
            // CreateFileVersion rejects are dropped silently.
            FileVersionList localVersion = new FileVersionList();
            string filePath = Path.Combine(rootPath, VersionBehavior.VersionFileName);
            if (!File.Exists(filePath))
            {
                return localVersion;
            }

            var lines = File.ReadAllLines(filePath);
            foreach (var item in lines)
            {
                var fileVersion = FileVersion.CreateFileVersion(item);
                if (fileVersion != null) localVersion.List.Add(fileVersion);
            }
            return localVersion;
        }

        //获取服务器版本
        public FileVersionList LoadServer(string serverUrl)
        {
            serverUrl = serverUrl + "/" + VersionBehavior.VersionFileName;
            FileVersionList versionOnline = new FileVersionList();
            using (WebClient webclient = new WebClient())
            {
                try
                {
                    byte[] buffer = webclient.DownloadData(serverUrl);
                    // The bytes are decoded as UTF-8 and split on CRLF, matching what Save writes,
                    // and empty entries are removed.
                    var lines = Encoding.UTF8.GetString(buffer).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in lines)
                    {
                        if (string.IsNullOrEmpty(item)) { continue; }
                        var fileVersion = FileVersion.CreateFileVersion(item);
                        if (fileVersion != null) versionOnline.List.Add(fileVersion);
                    }
                }
                catch (Exception ex)
                {
                    // Download and parse errors reach the caller, and the using block still
                    // disposes the WebClient.
                    throw ex;
                }
            }
            return versionOnline;
        }
    }
}
