/*
 * Copies reference data files from a site's download folder into that site's own process folder,
 * records each copy's name, size, SHA-256 hash and load status in the SQLite fileinfo table, and
 * runs the data load for files marked new or changed. FileProcessQueue takes file names, drops a
 * name already waiting, and works through the items one at a time: each item builds a FileHandler
 * for its site and calls CopyFiles. CopyFiles checks each name against Constants.RefFileList and
 * passes every accepted copy to SaveFileInfoToDB. That method decides from the stored hash and
 * status whether to reload, then moves the row through PROCESSING to COMPLETED or ERROR around
 * DataHandler. SaveFileInfo and GetFileInfo keep the same kind of metadata in a text file in the
 * log folder instead.
 */
using FileWatcherService.Database;
using FileWatcherService.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FileWatcherService.Helpers
{
    /// <summary>
    /// Works on one site, given at construction, whose download and process folders are fixed when
    /// the object is built. Every database read and write is filtered by that site's Id and the
    /// lowercase file name.
    /// </summary>
    public class FileHandler
    {
        /// <summary>
        /// Set on entry to CopyFiles and cleared when the copy work ends, on each early exit and in
        /// the catch; nothing in this class reads it.
        /// </summary>
        public bool IsFileCopying = false;

        /// <summary>
        /// True when the download path starts with two backslashes, as a network share path does;
        /// only then can CopyFiles connect with stored network credentials.
        /// </summary>
        public bool IsUNCPath
        {
            get
            {
                return G_downloadPath.StartsWith(@"\\"); ;
            }
        }

        /// <summary>
        /// Static, so it is read from appSettings once for the whole type, while the three instance
        /// paths below are read again for each new FileHandler.
        /// </summary>
        public static string G_mainPath = Utility.getSettings("appSettings", "MainPath");

        public string G_downloadPath = Utility.getSettings("appSettings", "DownloadPath");

        public string G_processPath = Utility.getSettings("appSettings", "ProcessPath");

        public string G_logPath = Utility.getSettings("appSettings", "LogPath");


        /// <summary>
        /// The list of accepted reference file names, shared by all instances and consulted by
        /// IsFileValid.
        /// </summary>
        public static string[] G_dataFiles = Constants.RefFileList;

        private SiteModel siteModel { get; set; }

        public FileHandler(SiteModel site)
        {
            this.siteModel = site;
            // A site's own non-empty DownloadPath replaces the configured one; a null or empty
            // value keeps the appSettings path.
            G_downloadPath = this.siteModel.DownloadPath == null || this.siteModel.DownloadPath.Length == 0 ? G_downloadPath : this.siteModel.DownloadPath;


            // Each site gets a subfolder of the configured process path, e.g. a ProcessPath of P
            // and a ShortName of S1 give P\S1. A null ShortName makes Path.Combine throw, so the
            // constructor fails.
            G_processPath = Path.Combine(G_processPath, this.siteModel.ShortName);
        }

        /// <summary>
        /// Copies into the process folder either every accepted file in the download folder or the
        /// one named file, and hands each copy to SaveFileInfoToDB. The result only tells whether
        /// an exception escaped: a missing download or process folder ends the inner task early and
        /// clears IsFileCopying, yet the method still returns true.
        /// </summary>
        public async Task<bool> CopyFiles(string triggeringFileName)
        {
            try
            {
                IsFileCopying = true;

                // Stored credentials are used only when they exist, their IsActiveUpload flag is 1
                // and the download path is a share path; otherwise the folders are read under the
                // service's own account.
                if (FWService.settingsNetCredentials != null && FWService.settingsNetCredentials.IsActiveUpload == 1 && IsUNCPath)
                {
                    Utility.Log("Using credentials to access path [" + G_downloadPath + "]");
                    MessageHandler.SendMessageToAdmin("Using credentials to access path [" + G_downloadPath + "], Site: " + siteModel.ShortName);
                    var DomainName = FWService.settingsNetCredentials.DomainName;
                    var Username = FWService.settingsNetCredentials.Username;
                    var Password = FWService.settingsNetCredentials.Password;
                    var nc = new NetworkCredential(Username, Password, DomainName); //use credentials
                    // The share connection lasts for the using block; awaiting the task inside it
                    // keeps the connection open until all copying and the final messages are done.
                    using (new ConnectToSharedFolder(G_downloadPath, nc))
                    {
                        await Task.Run(async () =>
                        {
                            // Both folders are checked inside the connection, so a share that can
                            // only be reached with the credentials passes this check.
                            if (!System.IO.Directory.Exists(G_downloadPath))
                            {
                                await Utility.Log("Directory path [" + G_downloadPath + "] does not exists or not accessible!");
                                MessageHandler.SendMessageToAdmin("Download folder path [" + G_downloadPath + "] does not exists or not accessible, file copy cancelled*****");
                                IsFileCopying = false;
                                return;
                            }
                            if (!System.IO.Directory.Exists(G_processPath))
                            {
                                await Utility.Log("Directory path [" + G_processPath + "] does not exists or not accessible!");
                                MessageHandler.SendMessageToAdmin("Process folder path [" + G_processPath + "] does not exists or not accessible, file copy cancelled*****");
                                IsFileCopying = false;
                                return;
                            }


                            string pathSrc;
                            string pathTgt;
                            // A name containing "trigger" (case-sensitive) starts a sweep of the
                            // whole download folder; any other name is copied on its own. E.g.
                            // "trigger.txt" copies every accepted file, while "a.txt" copies only
                            // a.txt.
                            if (triggeringFileName.Contains("trigger"))
                            {
                                var fileName = string.Empty;

                                //iterate over files
                                IEnumerable<string> files = Directory.EnumerateFiles(G_downloadPath);
                                // EnumerateFiles is lazy, so this logging pass and the copy loop
                                // below each list the folder again; a file added in between can
                                // show up in one pass and not in the other.
                                foreach (string file in files)
                                {
                                    fileName = Path.GetFileName(file);
                                    await Utility.Log("File found: " + fileName);
                                }

                                foreach (string file in files)
                                {
                                    pathSrc = file;
                                    fileName = Path.GetFileName(pathSrc);
                                    pathTgt = Path.Combine(G_processPath, fileName);

                                    // Files not on the reference list are logged and skipped.
                                    // Accepted files overwrite any earlier copy of the same name
                                    // in the process folder.
                                    if (IsFileValid(fileName))
                                    {
                                        await Utility.Log("Copying file:[" + pathSrc + "] to [" + pathTgt + "]");
                                        System.IO.File.Copy(pathSrc, pathTgt, true);
                                        MessageHandler.SendMessageToAdmin("Copying file:[" + pathSrc + "] to [" + pathTgt + "], Site: " + siteModel.ShortName);
                                        // SaveFileInfoToDB is async void, so this loop goes on as
                                        // soon as that method first yields. Exceptions inside it
                                        // are logged there and never reach the catch of CopyFiles.
                                        SaveFileInfoToDB(pathTgt);
                                    }
                                    else
                                    {
                                        await Utility.Log("Invalid file: " + pathSrc);
                                    }
                                }
                            }
                            else
                            {
                                // The trigger name is joined to the download folder, so any
                                // directory parts it carries stay in the source path, while
                                // GetFileName strips them for the target.
                                pathSrc = Path.Combine(G_downloadPath, triggeringFileName);
                                var fileName = Path.GetFileName(pathSrc);
                                pathTgt = Path.Combine(G_processPath, fileName);
                                if (IsFileValid(fileName))
                                {
                                    await Utility.Log("Copying file:[" + pathSrc + "] to [" + pathTgt + "]");
                                    System.IO.File.Copy(pathSrc, pathTgt, true);
                                    MessageHandler.SendMessageToAdmin("Copying file:[" + pathSrc + "] to [" + pathTgt + "], Site: " + siteModel.ShortName);
                                    SaveFileInfoToDB(pathTgt);
                                }
                                else
                                {
                                    await Utility.Log("Invalid file: " + pathSrc);
                                }
                            }

                            await Utility.Log("Copying files is completed for site [" + siteModel.ShortName + "]!");
                            MessageHandler.SendMessageToAdmin("Copying files is completed for site [" + siteModel.ShortName + "]!");
                            IsFileCopying = false;
                            return;
                        });
                        return true;
                    }
                }
                else
                {
                    // The same steps as the credentialed branch, run without a share connection.
                    await Task.Run(async () =>
                      {
                          if (!System.IO.Directory.Exists(G_downloadPath))
                          {
                              await Utility.Log("Directory path [" + G_downloadPath + "] does not exists or not accessible!");
                              MessageHandler.SendMessageToAdmin("Download folder path [" + G_downloadPath + "] does not exists or not accessible, file copy cancelled*****");
                              IsFileCopying = false;
                              return;
                          }
                          if (!System.IO.Directory.Exists(G_processPath))
                          {
                              await Utility.Log("Directory path [" + G_processPath + "] does not exists or not accessible!");
                              MessageHandler.SendMessageToAdmin("Process folder path [" + G_processPath + "] does not exists or not accessible, file copy cancelled*****");
                              IsFileCopying = false;
                              return;
                          }

                          string pathSrc;
                          string pathTgt;

                          if (triggeringFileName.Contains("trigger"))
                          {
                              var fileName = string.Empty;

                              //iterate over files
                              IEnumerable<string> files = Directory.EnumerateFiles(G_downloadPath);
                              foreach (string file in files)
                              {
                                  fileName = Path.GetFileName(file);
                                  await Utility.Log("File found: " + fileName);
                              }
                              foreach (string file in files)
                              {
                                  pathSrc = file;
                                  fileName = Path.GetFileName(pathSrc);
                                  pathTgt = Path.Combine(G_processPath, fileName);

                                  if (IsFileValid(fileName))
                                  {
                                      await Utility.Log("Copying file: " + fileName + " to " + G_processPath);
                                      System.IO.File.Copy(pathSrc, pathTgt, true);
                                      MessageHandler.SendMessageToAdmin("Copying file:[" + pathSrc + "] to [" + pathTgt + "], Site: " + siteModel.ShortName);
                                      SaveFileInfoToDB(pathTgt);
                                  }
                                  else
                                  {
                                      await Utility.Log("Invalid file: " + fileName);
                                  }
                              }
                          }
                          else
                          {
                              pathSrc = Path.Combine(G_downloadPath, triggeringFileName);
                              var fileName = Path.GetFileName(pathSrc);
                              pathTgt = Path.Combine(G_processPath, fileName);

                              if (IsFileValid(fileName))
                              {
                                  await Utility.Log("Copying file: " + fileName);
                                  System.IO.File.Copy(pathSrc, pathTgt, true);
                                  MessageHandler.SendMessageToAdmin("Copying file:[" + pathSrc + "] to [" + pathTgt + "], Site: " + siteModel.ShortName);
                                  SaveFileInfoToDB(pathTgt);
                              }
                              else
                              {
                                  await Utility.Log("Invalid file: " + fileName);
                              }
                          }
                          await Utility.Log("Copying files is completed ");
                          MessageHandler.SendMessageToAdmin("Copying files is completed for site [" + siteModel.ShortName + "]!");
                          IsFileCopying = false;
                          return;
                      });
                    return true;
                }
            }
            catch (Exception e)
            {
                // Directory and copy errors raised inside Task.Run come back here, because
                // awaiting the task rethrows them.
                await Utility.LogError(e);
                IsFileCopying = false;
                return false;
            }
        }

        #region Private

        /// <summary>
        /// Case-insensitive linear match of a bare file name against G_dataFiles, e.g. "DATA.TXT"
        /// matches a listed "data.txt". An empty list accepts nothing.
        /// </summary>
        private bool IsFileValid(string filename)
        {
            foreach (var dataFile in G_dataFiles)
            {
                if (dataFile.ToLower() == filename.ToLower()) // case insensitive search
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the file exist in the given directory or not
        /// </summary>
        /// <param name="FullPath">Directory to be checked</param>
        /// <param name="FileName">File wanted to check if exist</param>
        /// <returns></returns>
        public bool IsFileExists(string FullPath, string FileName)
        {
            // The result is false when the folder is missing or when the joined path is not an
            // existing file; a subfolder with that name counts as not found.
            Utility.Log("IsFileExists; Path: " + FullPath + " Filename:" + FileName);

            bool found = false;
            DirectoryInfo dirInfo = new DirectoryInfo(FullPath);
            if (!dirInfo.Exists)
            {
                found = false;
            }
            else if (System.IO.File.Exists(Path.Combine(FullPath, FileName)))
            {
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Default string hashing algorithm
        /// </summary>
        /// <param name="filepath">Path to the file that wanted to hash</param>
        /// <returns></returns>
        private string GetFileHash(string filepath)
        {
            // Returns the SHA-256 of the file's bytes as 64 lowercase hex characters, two per byte
            // through "x2". I/O and access errors are written to the console and give an empty
            // string, which callers then store as the hash.
            FileInfo fileInfo = new FileInfo(filepath);
            try
            {
                using (SHA256 _SHA256 = SHA256.Create())
                {
                    // Opening with only a FileMode asks for read-write access with no sharing. A
                    // file held open elsewhere, or a read-only file, therefore raises one of the
                    // exceptions caught below.
                    var fileStream = fileInfo.Open(FileMode.Open);
                    fileStream.Position = 0;
                    byte[] _hashByte = _SHA256.ComputeHash(fileStream);
                    fileStream.Close();

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < _hashByte.Length; i++)
                    {
                        sb.Append(_hashByte[i].ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("I/O Exception: " + e.Message);
                return "";
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Access Exception: " + e.Message);
                return "";
            }
        }

        #endregion


        #region MetaInfo


        /// <summary>
        /// Saves file info (not in use- use DB)
        /// </summary>
        /// <param name="dataFilePath">File path of the data</param>
        public void SaveFileInfo(string dataFilePath)
        {
            // Rewrites the metadata text file through a temp copy. Each record is a "[name]" line
            // followed by DATE:, SIZE: and HASH: lines. An existing record for this file gets
            // those three lines replaced, otherwise a new four-line record is appended, and the
            // temp file then takes the place of the original.
            string strline = "";
            string fpath = G_logPath;
            // Local time as 14 digits, from year down to seconds, with no separators.
            String dttime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            string destFile = Path.Combine(fpath, "inStock_FileInfo.txt");
            FileInfo dataFileInfo = new FileInfo(dataFilePath);
            // The temp file sits next to the metadata file and differs only in its extension.
            string tempPathFull = destFile.Replace("inStock_FileInfo.txt", "inStock_FileInfo.tmp");
            string dataFileTag = "[" + dataFileInfo.Name + "]";
            string dataDatePrefix = "DATE:";
            string dataSizePrefix = "SIZE:";
            string dataDataHash = "HASH:";
            string dataHashCode = GetFileHash(dataFilePath);
            bool bChanged = false;
            bool bFound = false;


            Utility.Log("SaveFileInfo: file: (" + siteModel.ShortName + ") " + dataFileInfo.Name);
            // Any leftover temp file is removed and an empty one is created, so the appends below
            // start from nothing.
            if (System.IO.File.Exists(tempPathFull))
            {
                File.Delete(tempPathFull);
            }

            if (!System.IO.File.Exists(tempPathFull))
            {
                StreamWriter stream2 = File.CreateText(tempPathFull);
                stream2.Close();
            }
            using (StreamWriter stream = File.AppendText(tempPathFull))
            {
                if (System.IO.File.Exists(destFile))
                {
                    Utility.Log("SaveFileInfo: metafile exists: " + destFile);

                    StreamReader sr = new StreamReader(destFile);
                    int lineCount = 0;
                    while ((strline = sr.ReadLine()) != null)
                    {
                        lineCount++;
                        // Any line containing "[" starts a new record. bChanged stays true only
                        // from this file's tag up to the next tag, so only this record's own DATE,
                        // SIZE and HASH lines are rewritten.
                        if (strline.Contains("["))
                        {
                            if (strline.Contains(dataFileTag))
                            {
                                Utility.Log("SaveFileInfo: meta record found on line: " + lineCount.ToString());
                                bChanged = true;
                                bFound = true;
                            }
                            else
                            {
                                bChanged = false;
                            }

                        }
                        if (bChanged)
                        {
                            if (strline.Contains(dataDatePrefix))
                            {
                                strline = dataDatePrefix + dttime;
                            }

                            if (strline.Contains(dataSizePrefix))
                            {
                                strline = dataSizePrefix + dataFileInfo.Length.ToString();
                            }

                            if (strline.Contains(dataDataHash))
                            {
                                strline = dataDataHash + dataHashCode;
                            }
                        }
                        // Every line of the old file is carried over, changed or not, which keeps
                        // the other records in their order.
                        stream.WriteLine(strline);
                    }
                    //if record not found then add new record
                    if (!bFound)
                    {
                        // Reached only when the tag never appeared, so a file seen for the first
                        // time adds exactly one record at the end.
                        stream.WriteLine(dataFileTag);
                        stream.WriteLine(dataDatePrefix + dttime);
                        stream.WriteLine(dataSizePrefix + dataFileInfo.Length.ToString());
                        stream.WriteLine(dataDataHash + dataHashCode);
                    }
                    sr.Close();
                }
                else
                {
                    stream.WriteLine(dataFileTag);
                    stream.WriteLine(dataDatePrefix + dttime);
                    stream.WriteLine(dataSizePrefix + dataFileInfo.Length.ToString());
                    stream.WriteLine(dataDataHash + dataHashCode);
                }
                stream.Close();
            }
            // The old file is deleted before the move because File.Move fails when the target
            // exists; between the two calls the metadata file is briefly absent.
            if (System.IO.File.Exists(destFile))
            {
                File.Delete(destFile);
            }
            File.Move(tempPathFull, destFile);
        }

        /// <summary>
        /// Returns file info for the given file name (not in use - use DB)
        /// </summary>
        /// <param name="dataFileName"> File name of the data (only the file name, not the full path)</param>
        /// <param name="infoRequest">type of metadata for the data file</param>
        /// <returns></returns>
        public string GetFileInfo(string dataFileName, string infoRequest)
        {
            // Scans the same metadata file and returns the DATE, SIZE or HASH value of the record
            // tagged with dataFileName. An unknown infoRequest, a missing metadata file or a
            // missing record gives an empty string; if the tag appears twice, the later record's
            // values win.
            string strline = "";
            string tempPath = G_logPath;
            string metaFilePath = Path.Combine(tempPath, "inStock_FileInfo.txt");
            string dataFileTag = "[" + dataFileName + "]";
            string dataDatePrefix = "DATE:";
            string dataSizePrefix = "SIZE:";
            string dataHashPrefix = "HASH:";
            string dataDate = "";
            string dataSize = "";
            string dataHash = "";
            string retval = "";

            bool bFound = false;

            Utility.Log("GetFileInfo: file: " + dataFileName);
            if (System.IO.File.Exists(metaFilePath))
            {

                Utility.Log("GetFileInfo: metafile exists: " + metaFilePath);
                StreamReader sr = new StreamReader(metaFilePath);
                int lineCount = 0;

                while ((strline = sr.ReadLine()) != null)
                {
                    lineCount++;
                    // As in SaveFileInfo, each "[" line switches bFound on for this file's tag and
                    // off for any other, so only lines inside the matching record are read.
                    if (strline.Contains("["))
                    {
                        if (strline.Contains(dataFileTag))
                        {
                            Utility.Log("GetFileInfo: meta record found on line: " + lineCount.ToString());
                            bFound = true;
                        }
                        else
                        {
                            bFound = false;
                        }
                    }
                    if (bFound)
                    {
                        if (strline.Contains(dataDatePrefix))
                        {
                            // Split(':')[1] keeps the text between the first and second colon,
                            // e.g. "SIZE:1024" gives "1024". The three written values are digits
                            // or hex, so they hold no colon.
                            dataDate = strline.Split(':')[1].ToString();
                        }

                        if (strline.Contains(dataSizePrefix))
                        {
                            dataSize = strline.Split(':')[1].ToString();
                        }

                        if (strline.Contains(dataHashPrefix))
                        {
                            dataHash = strline.Split(':')[1].ToString();
                        }
                    }
                }
                sr.Close();

            }

            switch (infoRequest)
            {
                case "DATE":
                    retval = dataDate;
                    break;
                case "SIZE":
                    retval = dataSize;
                    break;
                case "HASH":
                    retval = dataHash;
                    break;
            }
            return retval;
        }

        #endregion

        /// <summary>
        /// Reads the named file from the process folder fully into memory. Only a missing file is
        /// caught and returns false; other I/O errors propagate to the caller.
        /// </summary>
        public bool SendProcessedFile(string filename)
        {
            string filepath = Path.Combine(G_processPath, filename);
            try
            {
                using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    byte[] fileData = new byte[fs.Length];
                    int bytesToRead = (int)fs.Length;
                    int offset = 0;

                    // Read can return fewer bytes than asked for, so the loop moves the offset
                    // forward until the whole length is filled or the stream ends.
                    while (bytesToRead > 0)
                    {
                        int bytesRead = fs.Read(fileData, offset, bytesToRead);
                        if (bytesRead == 0)
                            break;

                        offset += bytesRead;
                        bytesToRead -= bytesRead;
                    }
                    bytesToRead = fileData.Length;
                }
                return true;
            }
            catch (FileNotFoundException ee)
            {
                Utility.LogError(ee);
                return false;
            }
        }


        #region DB

        /// <summary>
        /// Records a copied file in fileinfo and starts its load when needed. A row for this site
        /// and lowercase name is reset to INITIAL when its hash differs or its status is not
        /// COMPLETED, left alone when it matches a completed load, or inserted as INITIAL when
        /// absent. Only an INITIAL row then goes through DataHandler: PROCESSING before, COMPLETED
        /// or ERROR after. Because the method is async void, callers cannot await it, and errors
        /// are only logged.
        /// </summary>
        public async void SaveFileInfoToDB(string dataFilePath)
        {
            try
            {
                string dttime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                FileInfo dataFileInfo = new FileInfo(dataFilePath);
                var srch_rec_file = dataFileInfo.Name;
                var hashcode = GetFileHash(dataFilePath);

                await Utility.Log("SaveFileInfoToDb: file: (" + siteModel.ShortName + ") " + dataFileInfo.Name + " as " + dataFileInfo.Name.ToLower());
                using (System.Data.SQLite.SQLiteConnection con = DBUtility.CreateServerDBConnection())
                {
                    con.Open();
                    var command = con.CreateCommand();
                    // ifnull supplies defaults so the integer reads below never meet NULL: 0 for
                    // size and total_records, 3 for datastatus.
                    command.CommandText = "select rowId, filename, updateon, hashcode, ifnull(size,0), ifnull(datastatus,3), ifnull(total_records,0) from fileinfo where SiteId = $siteid and lower(filename)= $fname";
                    command.Parameters.AddWithValue("$siteid", siteModel.Id);
                    command.Parameters.AddWithValue("$fname", srch_rec_file.ToLower());
                    bool recFound = false;
                    int _recId = 0;
                    int last_size = 0;
                    int ttl_records = 0;
                    string last_refreshed = string.Empty;
                    string old_hashcode = string.Empty;
                    int datastatus = -1;
                    using (var reader = command.ExecuteReader())
                    {
                        // Names are compared in lowercase, so differently cased copies of one file
                        // share a row; if several rows match, the values of the last one read are
                        // kept.
                        while (reader.Read())
                        {
                            _recId = reader.GetInt32(0);
                            last_refreshed = reader.GetString(2);
                            old_hashcode = reader.GetString(3);
                            last_size = reader.GetInt32(4);
                            datastatus = reader.GetInt32(5);
                            ttl_records = reader.GetInt32(6);
                            recFound = true;
                            await Utility.Log($"Record found: {srch_rec_file}, updatedon:{last_refreshed}, hashcode:{old_hashcode}, size:{last_size}, total recs:{ttl_records} , status code:{datastatus}");
                        }
                    }
                    if (recFound)
                    {
                        // && binds tighter than ||, so this reads as (known hash changed) or
                        // (status not COMPLETED). E.g. the same hash with status COMPLETED skips
                        // the update, while the same hash with status ERROR resets the row for
                        // another load.
                        if (old_hashcode != null && !old_hashcode.Equals(hashcode) || datastatus != (int)FileProcessState.COMPLETED)
                        {
                            await Utility.Log($"******Updating Reference file info: {srch_rec_file.ToLower()}, {dttime}, {hashcode}, {dataFileInfo.Length}");
                            if (datastatus != (int)FileProcessState.COMPLETED)
                            {
                                await Utility.Log("FileInfo found but did not loaded previously");
                            }
                            command.CommandText = "update fileinfo set filename = $fname,  updateon = $utime, hashcode = $hash, size = $fsize, datastatus = $datastatus  where  rowId= $rid";
                            command.Parameters.AddWithValue("$rid", _recId);
                            command.Parameters.AddWithValue("$fname", srch_rec_file.ToLower());
                            command.Parameters.AddWithValue("$utime", dttime);
                            command.Parameters.AddWithValue("$hash", hashcode);
                            command.Parameters.AddWithValue("$fsize", dataFileInfo.Length);
                            // Resetting the status to INITIAL is what lets the check after
                            // con.Close start a new load.
                            command.Parameters.AddWithValue("$datastatus", (int)FileProcessState.INITIAL);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            await Utility.Log("Reference file is same, not updating info");
                            MessageHandler.SendMessageToAdmin("File " + srch_rec_file + " Site " + siteModel.ShortName + " is same as previously loaded, discarding it.");
                        }
                    }
                    else
                    {
                        await Utility.Log($"****** Adding Reference file info {srch_rec_file.ToLower()}, {dttime}, {hashcode}, {dataFileInfo.Length}");
                        // A null rowID lets SQLite assign the next rowid for the new record.
                        command.CommandText = "insert into  fileinfo (rowID, filename, updateon, hashcode, size, datastatus, SiteId ) values(null, $fname, $utime, $hash, $fsize, $datastatus, $siteid)";
                        command.Parameters.AddWithValue("$fname", srch_rec_file.ToLower());
                        command.Parameters.AddWithValue("$utime", dttime);
                        command.Parameters.AddWithValue("$hash", hashcode);
                        command.Parameters.AddWithValue("$fsize", dataFileInfo.Length);
                        command.Parameters.AddWithValue("$datastatus", (int)FileProcessState.INITIAL);
                        command.Parameters.AddWithValue("$siteid", siteModel.Id);
                        await Utility.Log("Executing query:" + command.CommandText);
                        command.ExecuteNonQuery();
                    }
                    con.Close();
                    // The status is read back through a separate connection after this one closes.
                    // For a skipped file it is still COMPLETED, so no load starts.
                    if (GetFileProcessStatus(srch_rec_file) == (int)FileProcessState.INITIAL)
                    {
                        DataHandler dataHandler = new DataHandler(srch_rec_file, dataFilePath, siteModel.Id);

                        SetFileProcessStatus(srch_rec_file, (int)FileProcessState.PROCESSING);
                        var task = dataHandler.Start();
                        // Wait blocks this thread until the load ends, so COMPLETED or ERROR is
                        // only set once DataHandler.Start has finished and reported its result.
                        task.Wait();
                        if (task.Result)
                            SetFileProcessStatus(srch_rec_file, (int)FileProcessState.COMPLETED);
                        else
                            SetFileProcessStatus(srch_rec_file, (int)FileProcessState.ERROR);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
            }

        }

        /// <summary>
        /// Sets datastatus on this site's row with the matching lowercase name. Single quotes are
        /// doubled for the SQL text, e.g. it's.txt becomes 'it''s.txt'.
        /// </summary>
        public async void SetFileProcessStatus(string fileName, int stts)
        {
            string sqry = $"update fileinfo set datastatus = {stts} where siteId = {siteModel.Id} and lower(filename)= '{fileName.ToLower().Replace("'", "''")}'";
            await DBUtility.ExecuteQry("SERVER", sqry, siteModel.Id);
        }
        /// <summary>
        /// Used in DataHandler to check FileInfo's shot record status
        /// 0- Completed
        /// 1- Error
        /// 2- Processing
        /// 3- Default Initial
        /// -1- Default Value when no record was found
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public int GetFileProcessStatus(string fileName)
        {
            // Stays -1 when no row matches or the query fails; when several rows match, the last
            // value read is returned.
            int _ret = -1;
            try
            {
                using (System.Data.SQLite.SQLiteConnection con = DBUtility.CreateServerDBConnection())
                {
                    con.Open();
                    var command = con.CreateCommand();
                    command.CommandText = "select rowId, datastatus from fileinfo where SiteId = $siteid and lower(filename)= $fname";
                    command.Parameters.AddWithValue("$siteid", siteModel.Id);
                    command.Parameters.AddWithValue("$fname", fileName.ToLower());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int _recId = reader.GetInt32(0);
                            _ret = reader.GetInt32(1);
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
            }
            return _ret;
        }


        /// <summary>
        /// Stores the load counts on the matching row, rewrites its filename in lowercase form, and
        /// reports the counts on the admin channel.
        /// </summary>
        public async void SetFileProcessRecords(string fileName, int ttl_rec, int ldd_rec, int skip_rec)
        {
            string sqry = $"update fileinfo set total_records = {ttl_rec}, loaded_records={ldd_rec}, skipped_records={skip_rec}, filename = '{fileName.ToLower().Replace("'", "''")}' where SiteId = {siteModel.Id} and lower(filename)= '{fileName.ToLower().Replace("'", "''")}'";
            await DBUtility.ExecuteQry("SERVER", sqry, siteModel.Id);
            MessageHandler.SendMessageToAdmin($"Site: {siteModel.ShortName}, File [{fileName}], Total Records: {ttl_rec}, Loaded Records: {ldd_rec}, Skipped Records: {skip_rec}");
        }
        #endregion

        /// <summary>
        /// Checks if directory structure exist or not, attempts to create if not
        /// </summary>
        public void CheckDirectoryStruct()
        {
            // Creates each missing folder in turn, and CreateDirectory also builds any missing
            // parent folders. The first failure is logged, and the folders after it in this order
            // are left unchecked.
            try
            {
                if (!System.IO.Directory.Exists(G_mainPath))
                {
                    System.IO.Directory.CreateDirectory(G_mainPath);
                }

                if (!System.IO.Directory.Exists(G_downloadPath))
                {
                    System.IO.Directory.CreateDirectory(G_downloadPath);
                }

                if (!System.IO.Directory.Exists(G_processPath))
                {
                    System.IO.Directory.CreateDirectory(G_processPath);
                }

                if (!System.IO.Directory.Exists(G_logPath))
                {
                    System.IO.Directory.CreateDirectory(G_logPath);
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
            }

        }



        public async Task<string[]> GetFileListAsync()
        {
            // Lists the top-level .txt files of the process folder on a pool thread. Reading
            // t.Result blocks until the list is ready, and the loop copies it into an array of the
            // same size.
            var t = Task<string[]>.Factory.StartNew(() => Directory.EnumerateFiles(G_processPath, "*.txt").ToArray());
            string[] folderList = new string[t.Result.Length];
            int i = 0;
            foreach (var x in t.Result)
            {
                folderList[i] = x;
                i++;
            }
            return folderList;
        }

        public string[] GetFileList()
        {
            // The same listing as GetFileListAsync, done on the calling thread.
            return Directory.EnumerateFiles(G_processPath, "*.txt").ToArray();
        }

    }

    /// <summary>
    /// Serialises file handling for one service. File names queue up without duplicates, and a
    /// single ProcessQueue loop works through them, waiting for each item's copy before taking the
    /// next.
    /// </summary>
    public class FileProcessQueue
    {
        private CancellationToken _token;
        /// <summary>
        /// Stops a second loop from starting while one runs; set when the loop starts and cleared
        /// on each exit except the unplanned end of an errored pass.
        /// </summary>
        private bool IsProcessing;
        /// <summary>
        /// Once set, the loop skips the database load check for later items until the queue is
        /// empty, so the run it started keeps going.
        /// </summary>
        private bool IsOwnLoadingSession = false;
        private ConcurrentQueue<QueueFileModel> _FileQueue = new ConcurrentQueue<QueueFileModel>();
        private CancellationTokenSource _source = new CancellationTokenSource();

        private FWService fWservice;

        public FileProcessQueue(FWService service)
        {
            fWservice = service;
            _token = _source.Token;
            // Starts a first pass at once. The token only keeps the task from starting if it is
            // already cancelled; after that the loop checks the token itself on each pass.
            Task.Run(new Action(ProcessQueue), _token);
        }

        /// <summary>
        /// A name already waiting, compared case-insensitively, is not added again, but names
        /// already dequeued do not count. Either way a pass is scheduled 5 seconds later; while a
        /// loop is running that pass only logs and returns.
        /// </summary>
        public void AddtoQueue(QueueFileModel qf)
        {
            if (!_FileQueue.Where(f => f.FileName.ToLower() == qf.FileName.ToLower()).Any()) //some file given may get trigger more than one time (for a small delta) and might get added in the Queue more than once!
            {
                _FileQueue.Enqueue(qf);
                Utility.Log($"File [{qf.FileName}] added to the Queue, Count:{QueueCount()}");

                MessageHandler.SendMessageToAdmin($"File [{qf.FileName}] added to the Queue. Count:{QueueCount()}");
            }
            Task.Delay(5000).ContinueWith(p =>
            {
                ProcessQueue();
            });
        }
        public int QueueCount()
        {
            return _FileQueue.Count;
        }

        public async void ProcessQueue()
        {
            try
            {
                await Utility.Log($"ProcessQueue: Checking File Queue Count:{QueueCount()}, Site {fWservice.siteModel.ShortName}, IsProcessing:{IsProcessing.ToString()}");
                MessageHandler.SendMessageToAdmin($"ProcessQueue: Checking File Queue Count:{QueueCount()}, Site {fWservice.siteModel.ShortName}, IsProcessing:{IsProcessing.ToString()}");
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }

            // Only one loop at a time drains the queue; later calls log the count and leave.
            if (!IsProcessing)
            {
                IsProcessing = true;
                while (true)
                {
                    try
                    {
                        if (_token.IsCancellationRequested)
                        {
                            await Utility.Log($"ProcessQueue: File Queue Cancelled!");
                            MessageHandler.SendMessageToAdmin("ProcessQueue: File Queue Cancelled!, Site " + fWservice.siteModel.ShortName + "****");
                            IsProcessing = false;
                            break;
                        }

                        //do not load more than one file at a time, but more than one site can load
                        if (IsOwnLoadingSession || !(DBUtility.CheckRefFilesLoadStatus(fWservice.siteModel.Id)))
                        {
                            IsOwnLoadingSession = true;
                            if (_FileQueue.TryDequeue(out QueueFileModel qf))
                            {
                                await Utility.Log($"ProcessQueue: File [" + qf.FileName + "] found in the Queue, Site " + fWservice.siteModel.ShortName);
                                MessageHandler.SendMessageToAdmin($"ProcessQueue: File [" + qf.FileName + "] found in the Queue, Site " + fWservice.siteModel.ShortName);
                                // The handler is built from the site stored with the item, looked
                                // up again by its SiteId.
                                SiteModel sModel = await DBUtility.GetSiteById(qf.SiteId);
                                FileHandler fileHandler = new FileHandler(sModel);
                                // Waits 1 second before copying, then logs and calls
                                // tryStartTimer. Awaiting the whole chain makes each item end
                                // before the next dequeue, and the continuations run whatever
                                // CopyFiles returns.
                                await Task.Delay(1000).ContinueWith(p => fileHandler.CopyFiles(qf.FileName)).Unwrap()
                                    .ContinueWith(p =>
                                    {
                                        Utility.Log($"ProcessQueue: Processing [{qf.FileName}] is finished, Site {fWservice.siteModel.ShortName}");
                                        MessageHandler.SendMessageToAdmin($"ProcessQueue: Processing [{qf.FileName}] is finished, Site {fWservice.siteModel.ShortName}");
                                    }).ContinueWith(p =>
                                    {
                                        fWservice.tryStartTimer();
                                    }
                                    );
                            }
                            else
                            {
                                // An empty queue clears both flags, so the next pass runs the
                                // database load check again.
                                IsProcessing = false;
                                IsOwnLoadingSession = false;
                                break;
                            }
                        }
                        else
                        {
                            await Utility.Log("ProcessQueue: Data already being loaded, Site " + fWservice.siteModel.ShortName + "!***");
                            IsProcessing = false;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error ends only this iteration. The loop carries on with the next
                        // item, unless it came before any load started: a later ProcessQueue call,
                        // such as the one AddtoQueue schedules, then tries again.
                        await Utility.LogError(e);
                        MessageHandler.SendMessageToAdmin("ProcessQueue: Error occurred while processing file, Site " + fWservice.siteModel.ShortName + "******");
                        if (!IsOwnLoadingSession)
                        {
                            IsProcessing = false;
                            break;
                        }
                    }
                }

            }
        }
    }

}
