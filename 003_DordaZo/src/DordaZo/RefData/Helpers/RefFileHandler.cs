/*
 * Copies a site's reference data files from its download folder into a per-site process folder,
 * records each copy's date, size and SHA-256 hash, and loads changed files into the database. A
 * RefFileHandler is built for one SiteModel, and the constructor fixes both folders. CopyFiles is
 * the main path: it picks files, checks them against Constants.RefFileList, copies them, and hands
 * each one to SaveFileInfoToDB. SaveFileInfoToDB compares the new hash with the fileinfo table and
 * marks new or changed files with datastatus 3. It then runs RefDataHandler and moves the status
 * through 2 to 0 or 1. Other members keep a text metafile of the same details, read queued JSON
 * files into the transfer writer queue, create the folder tree and list processed files.
 */
using Grpc.Core;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Helpers.RefData;
using DordaZo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace DordaZo.RefData.Helpers
{
    public class RefFileHandler {

        /// <summary>
        /// These static settings are read once, when the class is first used, and every instance
        /// shares them; G_logPath also holds the inStock_FileInfo.txt metafile that SaveFileInfo
        /// and GetFileInfo use.
        /// </summary>
        public static string G_mainPath = Utility.getSettings("appSettings", "MainPath");
        public static string G_logPath = Utility.getSettings("appSettings", "LogPath");

        /// <summary>
        /// Folder scanned by RefreshManualTransQueue: the configured DeviceFilePath followed by
        /// data and queue.
        /// </summary>
        public static string G_manualQueueFilesPath = Path.Combine(Utility.getSettings("appSettings", "DeviceFilePath"), "data", "queue");

        /// <summary>
        /// Allowed reference file names; IsFileValid matches a file name against these entries
        /// ignoring case.
        /// </summary>
        public static string[] G_dataFiles = Constants.RefFileList;

        /// <summary>
        /// These instance paths start from the settings and are then set for one site by the
        /// constructor.
        /// </summary>
        public string G_downloadPath = Utility.getSettings("appSettings", "DownloadPath");
        public string G_processPath = Utility.getSettings("appSettings", "ProcessPath");
        /// <summary>
        /// True when the download path starts with two backslashes, the form of a UNC network share
        /// path.
        /// </summary>
        public bool IsUNCPath { get { return G_downloadPath.StartsWith(@"\\"); } }

        /// <summary>
        /// Set when CopyFiles starts a copy and reset on each exit path of the copy task, so a call
        /// that arrives while a copy runs returns false at once.
        /// </summary>
        public bool IsFileCopying;

        public SiteModel siteModel { get; set; }

        /// <summary>
        /// The site's DownloadPath replaces the configured one unless it is null or empty. The
        /// process path always gets the site's ShortName appended, so ProcessPath "D:\proc" with
        /// ShortName "S1" becomes "D:\proc\S1", and each site gets its own process folder.
        /// </summary>
        public RefFileHandler(SiteModel site)
        {
            siteModel = site;
            G_downloadPath = siteModel.DownloadPath == null || siteModel.DownloadPath.Length == 0 ? G_downloadPath : siteModel.DownloadPath;

            G_processPath = Path.Combine(G_processPath, siteModel.ShortName);

        }

        /// <summary>
        /// Returns false when a copy is already running or an exception escapes before the task is
        /// awaited. Otherwise it awaits the background task and returns true, even when a folder
        /// was missing or nothing was copied. A triggeringFileName that contains the lowercase text
        /// "trigger" copies every allowed file in the download folder. Any other name copies just
        /// that one file.
        /// </summary>
        public async Task<bool> CopyFiles(string triggeringFileName, bool silent = false)
        {
            try
            {
                if (!IsFileCopying)
                {
                    IsFileCopying = true;

                    // The work runs on the thread pool, and its own catch logs errors and clears
                    // IsFileCopying, so a failure inside does not leave the guard set.
                    Task t = Task.Run(async () => {
                      try
                      {

                        // A missing or unreachable download folder ends the run with a log entry
                        // and an admin message; the guard is reset before returning so a later
                        // call can start again.
                        if (! Directory.Exists(this.G_downloadPath))
                        {
                            await Utility.Log($"Directory path [{this.G_downloadPath}] does not exists or not accessible!");
                            MessageHandler.SendMessageToAdmin($"Download folder path [{this.G_downloadPath}] does not exists or not accessible, file copy cancelled*****");
                            IsFileCopying = false;
                            return;
                        }

                        // The per-site process folder is not created here; CheckDirectoryStruct
                        // creates it, so without that call every copy stops at this check.
                        if (!Directory.Exists(this.G_processPath))
                        {
                            await Utility.Log($"Directory path [{this.G_processPath}] does not exists or not accessible!");
                            MessageHandler.SendMessageToAdmin($"Process folder path [{this.G_processPath}] does not exists or not accessible, file copy cancelled*****");
                            IsFileCopying = false;
                            return;
                        }

                        //If triggering file exists, we specifically read the reference files one by one to move it.
                        if (triggeringFileName.Contains("trigger"))
                        {
                            //download path will have ix files as well as trigger files. We need to carefully select files that needs to be copied(pn,pt,sr,so,zb,inStock_trigger.txt)
                            IEnumerable<string> downPath = Directory.EnumerateFiles(this.G_downloadPath);

                            // This loop only logs the names. EnumerateFiles is lazy, so the next
                            // loop reads the directory again and may see a different set if files
                            // arrive in between.
                            foreach (string currentFile in downPath)
                            {
                                var fileName = Path.GetFileName(currentFile);
                                if(!silent)
                                    await Utility.Log("File found: " + currentFile);
                            }


                            // Each file whose name is on the allowed list is copied over any file
                            // of the same name in the process folder, reported to the admin, then
                            // recorded; other names are only logged.
                            foreach (string currentFile in downPath)
                            {
                                var fileName = Path.GetFileName(currentFile);
                                var destFile = Path.Combine(this.G_processPath, fileName);

                                if (IsFileValid(fileName))
                                {
                                    if (!silent)
                                        await Utility.Log($"Copying file:{currentFile} to {destFile}");
                                    File.Copy(currentFile, destFile, true);
                                    MessageHandler.SendMessageToAdmin($"Copying file:[{currentFile}] to [{destFile}], Site: {this.siteModel.ShortName}");

                                    // SaveFileInfoToDB is async void and is not awaited, so
                                    // hashing, the database update and any load for this file run
                                    // alongside the rest of the loop. The completion message below
                                    // can come before those loads finish.
                                    this.SaveFileInfoToDB(destFile, silent);
                                }
                                else
                                {
                                    if (!silent)
                                        await Utility.Log($"Invalid file: {fileName}");
                                }
                            }
                        }
                        else //other files
                        {
                            // The given name is joined to the download folder, so it is taken as a
                            // file in that folder. The destination and the validity check use only
                            // its last path part. If the source is missing, File.Copy throws and
                            // the task's catch logs the error.
                            var currentFile = Path.Combine(this.G_downloadPath, triggeringFileName);
                            var fileName = Path.GetFileName(currentFile);
                            var destFile = Path.Combine(this.G_processPath, fileName);

                            if (IsFileValid(fileName))
                            {
                                if (!silent)
                                    await Utility.Log($"Copying file:{currentFile} to {destFile}");
                                File.Copy(currentFile, destFile, true);
                                MessageHandler.SendMessageToAdmin($"Copying file:[{currentFile}] to [{destFile}], Site: {this.siteModel.ShortName}");

                                this.SaveFileInfoToDB(destFile, silent);
                            }
                            else
                            {
                                if (!silent)
                                    await Utility.Log($"Invalid file: {currentFile}");
                            }

                        }

                        // Reached only when no exception was thrown; it reports completion whether
                        // or not any file was copied.
                        await Utility.Log("Copying files is completed ");
                        MessageHandler.SendMessageToAdmin($"Copying files is completed for site [{this.siteModel.ShortName}]!");

                        IsFileCopying = false;
                      }
                      catch (Exception ex)
                      {
                        // The exception is logged and the guard cleared. The task still ends
                        // normally, so CopyFiles returns true after an error inside the copy.
                        await Utility.LogError(ex);
                        IsFileCopying = false;
                      }
                    });

                    // The copy runs on the thread pool, and the returned task ends with it; the
                    // result says only that the task finished, not whether any files were copied.
                    await t;
                    return  t.IsCompleted;
                   
                }
                else
                {
                    // This log call is not awaited, so the method returns false without waiting
                    // for the message to be written.
                    Utility.Log("Copying files is already running, discarding the call!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches errors thrown while starting or awaiting the task, and clears the guard
                // in case it was left set.
                await Utility.LogError(ex);
                IsFileCopying = false;
                return false;
            }
        }

        /// <summary>
        /// A linear scan that lowercases both sides, so an entry "abc.txt" accepts "ABC.TXT". It
        /// needs an exact match of the whole name, with no wildcard or prefix matching. It returns
        /// false when the list is empty.
        /// </summary>
        private bool IsFileValid(string filename)
        {
            foreach (var f in G_dataFiles)
            {
                if (f.ToLower()==filename.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the folder exists and a file with that name exists directly
        /// inside it; any other case gives false.
        /// </summary>
        public bool IsFileExists(string FullPath, string FileName)
        {
            Utility.Log("IsFileExists; Path: " +FullPath + " Filename:" + FileName);

            var ret = false;
            DirectoryInfo dir = new DirectoryInfo(FullPath);
            if (!dir.Exists)
            {
                ret = false;
            }
            else
            {
                if (System.IO.File.Exists(Path.Combine(FullPath, FileName)))
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and returns it as lowercase hex. If the file cannot
        /// be opened or read, an I/O or access error makes it return an empty string instead of
        /// throwing.
        /// </summary>
        private string GetFileHash(string filepath)
        {
            FileInfo file = new FileInfo(filepath);

            try
            {
                using (SHA256 SHA256 = SHA256.Create())
                {
                    // FileInfo.Open with only a mode asks for read and write access with no
                    // sharing, so a read-only file or one held open elsewhere ends in one of the
                    // catch blocks below.
                    FileStream fileStream = file.Open(FileMode.Open);
                    fileStream.Position = 0;
                    byte[] hashValue = SHA256.ComputeHash(fileStream);
                    fileStream.Close();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hashValue.Length; i++)
                    {
                        // Format "x2" writes each byte as two lowercase hex digits, so the 32-byte
                        // digest becomes a 64-character string.
                        sb.Append(hashValue[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (IOException e)
            {
                Console.WriteLine($"I/O Exception: {e.Message}");
                return "" ;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine($"Access Exception: {e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Keeps a text metafile with one block per data file: a line "[name]" followed by lines
        /// "DATE:yyyyMMddHHmmss", "SIZE:n" and "HASH:hex". It rebuilds the metafile through a
        /// temporary file: all lines are copied, the value lines inside the matching block are
        /// replaced, and a new block is added when none matched. The temporary file then replaces
        /// the original. The metafile sits in the shared log folder, and its blocks are keyed only
        /// by file name, with no site.
        /// </summary>
        public  void SaveFileInfo(string dataFilePath)
        {
            string logDir = G_logPath;

            string line;
            string dt = DateTime.Now.ToString("yyyyMMddHHmmss");
            string currentFile = Path.Combine(logDir, "inStock_FileInfo.txt");
            FileInfo file = new FileInfo(dataFilePath);
            string tempCurrentFile = currentFile.Replace("inStock_FileInfo.txt", "inStock_FileInfo.tmp");
            string fileName = $"[{file.Name}]", infodate = "DATE:", infosize = "SIZE:", infohash = "HASH:";
            string stFileHash = GetFileHash(dataFilePath);
            bool recordFound = false, fileLineUpdated = false;

            Utility.Log($"SaveFileInfo: file:  ({this.siteModel.ShortName}) " + file.Name);

            //Delete if temp info file exists
            if (System.IO.File.Exists(tempCurrentFile))
            {
                // A leftover temporary file is removed first so the rebuilt file holds no lines
                // from an earlier, unfinished run.
                System.IO.File.Delete(tempCurrentFile);
            }

            // Create a file to write to.
            if (!System.IO.File.Exists(tempCurrentFile))
            {
                using StreamWriter sw = System.IO.File.CreateText(tempCurrentFile);
            }

            //Copy records exception the file to process to temp file
            using (StreamWriter sw = System.IO.File.AppendText(tempCurrentFile))
            {
                // When no metafile exists yet, the else branch writes this file's block as the
                // first and only entry.
                if (System.IO.File.Exists(currentFile))
                {
                    Utility.Log("SaveFileInfo: metafile exists: " + currentFile);

                    StreamReader objStreamReader = new StreamReader(currentFile);
                    int lineNum = 0;

                    while ((line = objStreamReader.ReadLine()) != null)
                    {
                        lineNum++;

                        //check first if it is the record to update
                        if (line.Contains("["))
                        {
                            // Any line that contains "[" starts a new block. recordFound stays
                            // true only while the lines belong to the block whose header contains
                            // "[name]".
                            if (line.Contains(fileName))
                            {
                                Utility.Log("SaveFileInfo: meta record found on line: " + lineNum);
                                recordFound = true; fileLineUpdated = true;
                            }
                            else
                                recordFound = false;
                        }

                        // Inside the matching block, each line that holds a DATE, SIZE or HASH
                        // label is replaced with the fresh value; every other line is copied
                        // unchanged.
                        if (recordFound)
                        {
                            if (line.Contains(infodate))
                            {
                                line = infodate + dt;
                            }
                            if (line.Contains(infosize))
                            {
                                line = infosize + file.Length;
                            }
                            if (line.Contains(infohash))
                            {
                                line = infohash + stFileHash;
                            }
                        }
                        sw.WriteLine(line);
                    }

                    // fileLineUpdated stays false when no block header matched, so a complete
                    // block for this file is added at the end.
                    if (!fileLineUpdated)
                    {
                        sw.WriteLine(fileName);
                        sw.WriteLine(infodate + dt);
                        sw.WriteLine(infosize + file.Length);
                        sw.WriteLine(infohash + stFileHash);
                    }
                    objStreamReader.Close();
                }
                else //informational file not found, we create and update the file's info as first entry in the file
                {
                    sw.WriteLine(fileName);
                    sw.WriteLine(infodate + dt);
                    sw.WriteLine(infosize + file.Length);
                    sw.WriteLine(infohash + stFileHash);
                }
                // The writer is closed before the swap so the temporary file is complete. Between
                // the delete and the move, no metafile exists at the main path.
                sw.Close();
                // Delete current info file and replace with temp one
                if (System.IO.File.Exists(currentFile))
                {
                    System.IO.File.Delete(currentFile);
                }
                System.IO.File.Move(tempCurrentFile, currentFile);
            }
        }
        /// <summary>
        /// Reads the block for dataFileName from the same metafile and returns the value asked for.
        /// infoRequest must be exactly "DATE", "SIZE" or "HASH"; any other request, a missing
        /// metafile or a missing block gives an empty string. If several blocks match, the last one
        /// wins.
        /// </summary>
        public static string GetFileInfo(string dataFileName, string infoRequest)
        {
            string line;
            string currentFile = Path.Combine(G_logPath, "inStock_FileInfo.txt");
            string fileName = $"[{dataFileName}]", infodate = "DATE:", infosize = "SIZE:", infohash = "HASH:";
            string st_infodate = "", st_infosize = "", st_infohash = "";
            string retVal = "";
            bool recordFound = false;

            Utility.Log("GetFileInfo: file: " + dataFileName);
            if (System.IO.File.Exists(currentFile))
            {
                Utility.Log("GetFileInfo: metafile exists: " + currentFile);

                StreamReader objStreamReader = new StreamReader(currentFile);
                int lineNum = 0;

                while ((line = objStreamReader.ReadLine()) != null)
                {
                    lineNum++;

                    //check first if it is the record to update
                    if (line.Contains("["))
                    {
                        if (line.Contains(fileName))
                        {
                            Utility.Log("GetFileInfo: meta record found on line: " + lineNum);
                            recordFound = true;
                        }
                        else
                            recordFound = false;
                    }

                    // Split on ':' takes the text between the first and second colon, so
                    // "SIZE:1024" gives "1024"; the stored values contain no colon, so the whole
                    // value is kept.
                    if (recordFound)
                    {
                        if (line.Contains(infodate))
                        {
                            st_infodate = line.Split(':')[1].ToString();
                        }
                        if (line.Contains(infosize))
                        {
                            st_infosize = line.Split(':')[1].ToString();
                        }
                        if (line.Contains(infohash))
                        {
                            st_infohash = line.Split(':')[1].ToString();
                        }
                    }
                }
                objStreamReader.Close();
            }

            switch (infoRequest)
            {
                case "DATE":
                    return retVal = st_infodate;
                case "SIZE":
                    return retVal = st_infosize;
                case "HASH":
                    return retVal = st_infohash;
            }

            return retVal;
        }

        /// <summary>
        /// Opens the named file in the process folder and reads all of it into memory. It returns
        /// true when the read succeeds and false only when the file is not found; any other
        /// exception reaches the caller.
        /// </summary>
        public bool SendProcessedFile(string filename)
        {
            var filePath = Path.Combine(G_processPath, filename);

            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[fs.Length];
                    int bytesRead = (int)fs.Length;
                    int offset = 0;

                    // Read may return fewer bytes than asked, so the loop moves the offset forward
                    // until all fs.Length bytes are in the buffer or Read returns 0.
                    while (bytesRead > 0)
                    {
                        int readBytes = fs.Read(buffer, offset, bytesRead);
                        if (readBytes == 0)
                            break;

                        offset += readBytes;
                        bytesRead -= readBytes;
                    }
                    bytesRead = buffer.Length;
                }

                return true;
            }
            catch (FileNotFoundException ex)
            {
                Utility.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Records one copied file in the fileinfo table and, when it is pending, loads it. Because
        /// it is async void, callers cannot await it, and every exception is caught and logged
        /// here. Rows are matched by site id and lowercased file name. With the same hash and
        /// status 0 nothing is written and no load runs. With a new hash, or a nonzero status such
        /// as a failed earlier load (1), the row is set to 3 and the file is loaded again.
        /// </summary>
        public async void SaveFileInfoToDB(string dataFilePath, bool silent=false)
        {
            try
            {
                string dt = DateTime.Now.ToString("yyyyMMddHHmmss");
                FileInfo file = new FileInfo(dataFilePath);
                string fileName =  file.Name;
                string stFileHash = GetFileHash(dataFilePath);

                if(!silent)
                    await Utility.Log("SaveFileInfoToDb: file: " + file.Name + $" as {file.Name.ToLower()}");

                using SQLiteConnection conn = DBUtility.CreateServerDBConnection();

                {
                    conn.Open();
                    SQLiteCommand command = conn.CreateCommand();
                    command.CommandText =
                         @"select rowId, filename, updateon, hashcode, size, datastatus, total_records from fileinfo where SiteId = $siteid and lower(filename)= $fname";
                    command.Parameters.AddWithValue("$siteid", siteModel.Id);
                    command.Parameters.AddWithValue("$fname", fileName.ToLower());

                    bool isRecordExists = false;
                    int rowid = 0, rCnt = 0, dt_status = -1, ttl_recs = 0;
                    string up_date = string.Empty, file_hash = string.Empty;

                    // When several rows match, the values from the last row read are kept.
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            rowid =  reader.GetInt32(0);
                            up_date = reader.GetString(2) ;
                            file_hash = reader.GetString(3) ;
                            rCnt = reader.GetInt32(4) ;
                            dt_status = reader.GetInt32(5);
                            ttl_recs = reader.GetInt32(6);

                            isRecordExists = true;
                            if(!silent)
                                await Utility.Log($"Record found: {fileName}, updatedon:{up_date}, hashcode:{file_hash}, size:{rCnt}, total recs:{ttl_recs} , status code:{dt_status}");
                        }

                    if (isRecordExists)
                    { //existing record
                       // A row is rewritten when the stored hash differs from the new one or when
                       // the last load did not end with status 0.
                       if((file_hash != null && !file_hash.Equals(stFileHash)) || dt_status != 0)
                        { //update record 
                            await Utility.Log($"******Updating Reference file info: {fileName.ToLower()}, {dt}, {stFileHash}, {file.Length}");

                            if (dt_status != 0)
                                await Utility.Log($"FileInfo found but did not loaded previously");
 
                            command.CommandText =  @"update fileinfo set filename = $fname,  updateon = $utime, hashcode = $hash, size = $fsize, datastatus = $datastatus
                                                        where  rowId= $rid";
                            command.Parameters.AddWithValue("$rid", rowid);
                            command.Parameters.AddWithValue("$fname", fileName.ToLower());
                            command.Parameters.AddWithValue("$utime", dt);
                            command.Parameters.AddWithValue("$hash", stFileHash);
                            command.Parameters.AddWithValue("$fsize", file.Length);
                            // Status 3 marks the file as waiting to load; the check below picks it
                            // up right after the write.
                            command.Parameters.AddWithValue("$datastatus", 3);
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            if(!silent)
                                await Utility.Log($"Reference file is same, not updating info");
                        }
                    }
                    else
                    {//new record
                        await Utility.Log($"****** Adding Reference file info {fileName.ToLower()}, {dt}, {stFileHash}, {file.Length}");

                        // rowID is inserted as null so the database assigns the row id. The file
                        // name is stored in lowercase, matching the lowercased lookups elsewhere.
                        command.CommandText =
                       @"insert into  fileinfo (rowID, filename, updateon, hashcode, size, datastatus, SiteId ) 
                                                  values(null, $fname, $utime, $hash, $fsize, $datastatus, $siteid)";
                        command.Parameters.AddWithValue("$fname", fileName.ToLower());
                        command.Parameters.AddWithValue("$utime", dt);
                        command.Parameters.AddWithValue("$hash", stFileHash);
                        command.Parameters.AddWithValue("$fsize", file.Length);
                        command.Parameters.AddWithValue("$datastatus", 3);
                        command.Parameters.AddWithValue("$siteid", siteModel.Id);

                        await Utility.Log("Executing query:" + command.CommandText);

                        command.ExecuteNonQuery();

                    }
                    // The connection is closed before loading; GetFileProcessStatus and
                    // SetFileProcessStatus each open their own connection.
                    conn.Close();

                    //check and load data
                    if (GetFileProcessStatus(fileName) == 3)
                    {
                        // RefDataHandler is given the file name, the copy in the process folder
                        // and the site id.
                        RefDataHandler rd = new RefDataHandler(fileName, dataFilePath, siteModel.Id);

                        //success, set file process status to started
                        SetFileProcessStatus(fileName, 2);

                        //process file to database
                        var l_result = rd.Start();
                        // Wait blocks this thread until the load finishes. Its bool result then
                        // picks the final status: 0 when the load returns true, 1 when it returns
                        // false.
                        l_result.Wait();

                        //success, set file process status to success
                        if (l_result.Result)
                        {
                            SetFileProcessStatus(fileName, 0);
                        }
                        else
                        {
                            SetFileProcessStatus(fileName, 1);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Sets datastatus for this site's row by building the SQL text with the values inline. The
        /// name is lowercased, single quotes are doubled (a'b.txt becomes 'a''b.txt'), and it is
        /// compared with lower(filename), so the stored letter case does not matter. Errors are
        /// logged, not thrown.
        /// </summary>
        public async void SetFileProcessStatus(string fileName, int stts)
        {
            try
            {
                string sql = $"update fileinfo set datastatus = {stts} where SiteId = {this.siteModel.Id} and lower(filename)= '{fileName.ToLower().Replace("'", "''")}'";
                await DBUtility.ExecuteQry("SERVER", sql, 1);
            }
            catch(Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the datastatus of the matching row for this site, using the last row if several
        /// match. It returns -1 when no row exists or the query fails.
        /// </summary>
        public int GetFileProcessStatus(string srch_rec_file)
        {
            int retval = -1;
            try
            {
                using SQLiteConnection conn = DBUtility.CreateServerDBConnection();


                conn.Open();
                SQLiteCommand command = conn.CreateCommand();
                command.CommandText =@"select rowId, datastatus from fileinfo where SiteId = $siteid and lower(filename)= $fname";
                command.Parameters.AddWithValue("$siteid", siteModel.Id);
                command.Parameters.AddWithValue("$fname", srch_rec_file.ToLower());

                int rowid = 0;

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        rowid = reader.GetInt32(0);
                        retval = reader.GetInt32(1);
                    }

                conn.Close();

            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }

            return retval;

        }

        /// <summary>
        /// Stores the total, loaded and skipped record counts for this site's file and rewrites the
        /// stored file name in lowercase. It uses the same quote doubling and case-insensitive
        /// match as SetFileProcessStatus.
        /// </summary>
        public async void SetFileProcessRecords(string fileName, int ttl_rec, int ldd_rec, int skip_rec)
        {
            try
            {
                string fname = fileName.ToLower().Replace("'", "''");
                string sql = $"update fileinfo set total_records = {ttl_rec}, loaded_records={ldd_rec}, skipped_records={skip_rec}, filename = '{fname}' where SiteId = {this.siteModel.Id} and lower(filename)= '{fname}'";

                await DBUtility.ExecuteQry("SERVER", sql,1);
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Creates the main, download, process and log folders when they are missing;
        /// CreateDirectory also makes any missing parent folders. The first failure stops the
        /// remaining steps and is logged.
        /// </summary>
        public void CheckDirectoryStruct()
        {
            try
            {
                if (!Directory.Exists(G_mainPath))
                {
                    Directory.CreateDirectory(G_mainPath);
                }

                if (!Directory.Exists(G_downloadPath))
                {
                    Directory.CreateDirectory(G_downloadPath);
                }

                if (!Directory.Exists(G_processPath))
                {
                    Directory.CreateDirectory(G_processPath);
                }

                if (!Directory.Exists(G_logPath))
                {
                    Directory.CreateDirectory(G_logPath);
                }

            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Lists every file, of any extension, directly inside the process folder. Reading t.Result
        /// blocks until the listing ends, so the returned task is already complete, and the names
        /// are copied into a new array in the same order.
        /// </summary>
        public async Task<string[]> GetFileListAsync()
        {
            var t = Task<string[]>.Factory.StartNew(() =>
            {
                return Directory.EnumerateFiles(G_processPath).ToArray();
            });

            var result = new string[t.Result.Length];
            int i = 0;
            foreach (var item in t.Result)
            {
                result[i] = item;
                i++;
            }

            return result;
        }
        /// <summary>
        /// Unlike GetFileListAsync, returns only .txt files, still only from the top level of the
        /// process folder.
        /// </summary>
        public string[] GetFileList()
        {
            return Directory.EnumerateFiles(G_processPath, "*.txt").ToArray();
        }

        /// <summary>
        /// Reads every file in the manual queue folder as a QueueTransFileModel in JSON form and
        /// adds each one to Program.TransFileWriterQueue. After that, it deletes all the files it
        /// found.
        /// </summary>
        public async Task RefreshManualTransQueue()
        {
            try
            {
                // The listing is taken once with ToList, so the delete loop removes exactly the
                // files seen here and not files that arrive during the read.
                IEnumerable<string> fileEntries = Directory.EnumerateFiles(G_manualQueueFilesPath).ToList(); 

                foreach (string currentFile in fileEntries)
                {
                    string fileName = Path.GetFileName(currentFile);
                    await Utility.Log($"RefreshManualTransQueue: File found: {fileName}");

                    MessageHandler.SendMessageToAdmin($"RefreshManualTransQueue: File found: {fileName}");
                    try
                    {
                        using (StreamReader file = System.IO.File.OpenText(currentFile))
                        {
                            // Newtonsoft's JsonSerializer reads directly from the stream, so the
                            // whole file is never held as a single string.
                            QueueTransFileModel queueFile = (QueueTransFileModel)new JsonSerializer().Deserialize(file, typeof(QueueTransFileModel));
                            Program.TransFileWriterQueue.AddtoQueue(queueFile);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A file that fails to open or parse is skipped with a log entry, and the
                        // remaining files are still read.
                        Utility.Log("Not a valid queue file, discarding:" + ex.Message);
                    }
                }

                // Every file found in the scan above is deleted whether or not it parsed, so a
                // queue file that fails to parse is not tried again.
                foreach (string currentFile in fileEntries)
                {
                    string fileName = Path.GetFileName(currentFile);
                    await Utility.Log($"RefreshManualTransQueue: Removing File: {fileName}");
                    try
                    {
                        System.IO.File.Delete(currentFile);
                    }
                    catch (Exception ex)
                    {

                        // A failed delete is logged and the loop goes on, so that file will be
                        // read and queued again on the next refresh.
                        Utility.Log("unable to delete file :" + ex.Message);
                    }


                }



              }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Lists the files in triggeringPath on the thread pool and logs each name unless silent is
        /// set. The task is started and not awaited. The returned value reports whether it had
        /// already finished at that moment.
        /// </summary>
        public static async Task<bool> TriggerLoad(string triggeringPath, bool silent=false)
        {
            try
            {
                Task t = Task.Run(async () => {

                    IEnumerable<string> fileEntries = Directory.EnumerateFiles(triggeringPath);
                    foreach (string currentFile in fileEntries)
                    {
                        string fileName = Path.GetFileName(currentFile);

                        if (!silent)
                            await Utility.Log("File found: " + currentFile);
                    }
                });

                return t.IsCompleted;
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                return false;
            }
        }
    }
}
