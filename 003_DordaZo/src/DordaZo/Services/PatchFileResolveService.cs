/*
 * Reads an Android OTA update zip, tells Zebra from Honeywell packages by the post-build line of
 * the archive's metadata entry, and fills a PatchArchive record from vendor-specific data inside
 * the zip. ResolvePatchFile is the entry point: it stores the file name, size, hash and a default
 * time, then hands off to the Zebra path (DeviceManifest.xml read as XML) or the Honeywell path
 * (key=value metadata lines). Both paths write into shared private fields, and BuildRec copies
 * those into the single PatchArchive created by the constructor. A later call on the same instance
 * therefore overwrites the object returned earlier, and any field the new file does not set keeps
 * its value from the previous file.
 */
using Grpc.Core;
using DordaZo.Helpers;
using DordaZo.Models;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace DordaZo.Services
{
    public class PatchFileResolveService
    {
        /// <summary>
        /// The one record every call fills and returns; it is created once in the constructor and
        /// never replaced.
        /// </summary>
        private PatchArchive PatchArchiveRec;
        private string patchFilePath=string.Empty;

        private string PatchFileName=string.Empty;
        private long filesize;
        private string hashcode=string.Empty;
        /// <summary>
        /// Starts as the current local time in ResolvePatchFile, then the Zebra path replaces it
        /// with the security patch date and the Honeywell path clears it to an empty string.
        /// </summary>
        private string patchCreatetime=string.Empty;
        private string model = string.Empty;
        private string androidVer = string.Empty;
        private string minSupportedSDK = string.Empty;
        private string manufacturer = string.Empty;
        private string buildName = string.Empty;
        private string patchVersionCode=string.Empty;
        private string patchVersion=string.Empty;

        public PatchFileResolveService()
        {
            PatchArchiveRec = new PatchArchive();
           
        }


        /// <summary>
        /// Returns null in three cases: the path does not exist, the name does not end in .zip, or
        /// the metadata names neither vendor. The extension test lowercases the name first, so
        /// "UPDATE.ZIP" is accepted.
        /// </summary>
        public async Task<PatchArchive> ResolvePatchFile(string filePath)
        {
           
            if (!File.Exists(filePath)) { return null; }

            patchFilePath = filePath;

            FileInfo fileinfo=new FileInfo(patchFilePath);
            PatchFileName = fileinfo.Name;
            filesize=fileinfo.Length;
            hashcode = Utility.GetFileHash(filePath);
            patchCreatetime = DateTime.Now.ToString("yyyyMMddHHmmss");

            if (PatchFileName.ToLower().EndsWith(".zip"))
            {
                string mfr=await CheckValidFileFromMetadata();

                // mfr can only be "zebra", "honeywell" or empty, so an empty result falls through
                // both checks to the unsupported branch.
                if (mfr.Contains("zebra"))
                {
                    return await ZebraPatchFileResolve();

                }

                if (mfr.Contains("honeywell"))
                {
                    return await HWPatchFileResolve();
                }
                else
                {
                    Console.WriteLine("Unsupported patch file format: " + filePath);
                    return null;

                }


            }
            else {
                //this function only resolves ota patch files for Zebra and Honeywell devices, so return null if the file is not a zip file
                
                Console.WriteLine("Unsupported patch file format: " + filePath);
                return null;
               
            
            }



        }

        /// <summary>
        /// Returns "zebra", "honeywell" or an empty string. A key only matches when it equals
        /// "post-build" exactly, with no trimming. The vendor test looks only at the text between
        /// the first and second '='. If that text contains both names, "honeywell" wins because it
        /// is checked second. An empty string comes back when no line matches or when the metadata
        /// could not be read.
        /// </summary>
        private async Task<string> CheckValidFileFromMetadata()
        {
            string mfr = string.Empty;

            string content =await  GetPatchFileMetadata();
            using (StringReader reader = new StringReader(content))
            {
                string? line;
                int lineNumber = 1;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine($"Line {lineNumber}: {line}");
                    string[] elements = line.Split('=');
                    if (elements.Length > 1)
                    {
                         string key=elements[0];

                        if (key == "post-build")
                        {
                            if (elements[1].ToLower().Contains("zebra")) { mfr = "zebra"; }
                            if (elements[1].ToLower().Contains("honeywell")) { mfr = "honeywell"; }

                        }
                    }

                    lineNumber++;
                }
            }

            return mfr;
            
            
        }
        /// <summary>
        /// Returns the metadata entry as UTF-8 text, or an empty string when the entry is absent or
        /// reading fails.
        /// </summary>
        private async Task<string> GetPatchFileMetadata()
        {
            string content = string.Empty;

            // Opens the file twice: the ZipInputStream walks the entries one by one to find the
            // entry by name, and the ZipFile supplies the stream that reads that entry's bytes.
            // The using declarations dispose both handles when the method returns.
            using var zipInputStream = new ZipInputStream(File.OpenRead(patchFilePath));
            using var zipFile = new ZipFile(new FileStream(patchFilePath, FileMode.Open, FileAccess.Read));
            try
            {
                ZipEntry? zipEntry;
                while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                {
                    if (zipEntry.Name == "META-INF/com/android/metadata")
                    {
                        byte[] buffer = new byte[50 * 1024];

                        var entryStream = zipFile.GetInputStream(zipEntry);

                        // A single Read into a 50 KiB buffer, so the content is at most 51200
                        // bytes, and it is only what this one call returns.
                        int byteCount = entryStream.Read(buffer, 0, buffer.Length);

                        // Disposing the BinaryReader also closes entryStream. The break leaves the
                        // entry loop at the first matching entry.
                        using (var reader = new System.IO.BinaryReader(entryStream))
                        {
                            byte[] byteChunk = new byte[byteCount];
                            Array.Copy(buffer, byteChunk, byteCount);

                            content =   Encoding.UTF8.GetString(byteChunk);
                            break;
                        }


                    }
                }

                // The normal path returns here. The final return is reached only after an
                // exception has been logged, and it yields the empty string.
                return content;
            }

            catch (Exception e)
            {
                await Utility.LogError(e);
            }

            return content;

        }


        /// <summary>
        /// Turns the key=value metadata lines into a dictionary and maps three keys onto the shared
        /// fields before building the record. Adding a repeated key throws ArgumentException, which
        /// is not caught here and leaves ResolvePatchFile as an exception.
        /// </summary>
        private async Task<PatchArchive> HWPatchFileResolve()
        {

            // Read metadata file from patch zip file
            // This is an example of metadata from a HW
            //post-sdk-level = 33
            //post-security-patch-level = 2026-02-10
            //post-build = Honeywell/CT60XP/CT60XP:13/TIRAMISU/13.6c_2000_00_1.1.5.0:user/cr5:mp
            //ro.build.date.utc = 1770780268
            //ota - type = VAB
            string content =await GetPatchFileMetadata();
        
            using (StringReader reader = new StringReader(content))
            {
                string? line;
                int lineNumber = 1;
                Dictionary<string, string> metadata = new Dictionary<string, string>();
                while ((line = reader.ReadLine()) != null )
                {
                    Console.WriteLine($"Line {lineNumber}: {line}");
                    // Only the text between the first and second '=' is kept as the value. Lines
                    // without '=' are skipped.
                    string[] elements = line.Split('=');
                    if (elements.Length > 1)
                    {
                        string key=elements[0];
                        string value = elements[1];
                        metadata.Add(key, value);
                    }

                    lineNumber++;
                }

                // Walks the keys in dictionary enumeration order. Each key maps to different
                // fields, except that post-build can overwrite nothing set by the other cases.
                for (int i = 0; i < metadata.Count; i++)
                {
                    var kv = metadata.ElementAt(i);
                    switch (kv.Key)
                    {
                        case "pre-device":
                            {
                                // A value such as "ct40,ct60:abc" keeps the part before the first
                                // ':', uppercases it and splits on commas, giving ["CT40","CT60"].
                                string[] models = kv.Value.Split(':')[0].ToUpper().Split(',');
                                // The supported list is walked in its own order, so the first
                                // supported entry present in the package wins. If none match,
                                // model keeps its earlier value.
                                foreach (string m in Constants.SupportedDeviceModelsList())
                                {
                                    string device = models.Where(s => s == m).FirstOrDefault();
                                    if (device != null)
                                    {
                                        model = device;
                                        break;
                                    }
                                }
                                break;
                            }

                        case "post-build":
                            
                            if (kv.Value.ToLower().Contains("honeywell"))
                            { 
                                manufacturer="Honeywell"; 
                            }

                            
                            string[] fields=kv.Value.Split(':')[1].Split('/');
                            androidVer=fields[0];
                            buildName=fields[1];
                            patchVersion=fields[1];
                            patchVersionCode= fields[2];
                            // Clears the default time set in ResolvePatchFile, so Honeywell
                            // records carry an empty PatchCreateTime.
                            patchCreatetime = "";

                            break;

                        case "post-sdk-level":
                            minSupportedSDK = kv.Value;
                            break;

                    }
                }
            }

            return await BuildRec();
        }

        /// <summary>
        /// Copies the shared fields into the single PatchArchiveRec and returns that same instance.
        /// If a property setter throws, the error is logged and null is returned.
        /// </summary>
        private async Task<PatchArchive> BuildRec()
        {
            try
            {
                PatchArchiveRec.Manufacturer = manufacturer;
                PatchArchiveRec.DeviceModel = model;
                PatchArchiveRec.AndroidVer = androidVer;
                PatchArchiveRec.MinSupportedSDK = minSupportedSDK;
                PatchArchiveRec.BuildName = buildName;
                PatchArchiveRec.VersionCode = patchVersionCode;
                PatchArchiveRec.VersionName = patchVersion;

                PatchArchiveRec.FileName = PatchFileName;

                PatchArchiveRec.FileSize = filesize;
                PatchArchiveRec.Hashcode = hashcode;
                PatchArchiveRec.PatchCreateTime = patchCreatetime;
                // ArchiveTime is always the moment of this call, independent of PatchCreateTime.
                PatchArchiveRec.ArchiveTime = DateTime.Now.ToString("yyyyMMddHHmmss");

                return PatchArchiveRec;
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
                return null;
            }


        }


        // Resolve Zebra ota patch file
        private async Task<PatchArchive> ZebraPatchFileResolve()
        {
            Console.WriteLine("Resolving Zebra patch file: " + patchFilePath);
        
            // Get device and version info from DeviceManifest.xml
            var dictMf= await GetZebraPatchFileManifest(patchFilePath);
            // dictMf is null when the manifest could not be read or parsed. The record is still
            // built from the file facts and from whatever the fields already hold.
            if (dictMf != null)
            {
                string mfstr = JsonConvert.SerializeObject(dictMf);

                foreach (var kv in dictMf)
                {
                    string key = kv.Key;
                    switch (key)
                    {
                        case "manufacturer":
                            manufacturer = kv.Value;
                            break;
                        case "models":
                            {
                                // Unlike the Honeywell path, the models here are not uppercased,
                                // so they must match the supported list exactly as written in the
                                // manifest.
                                string[] models = kv.Value.Split(',');
                                foreach (string m in Constants.SupportedDeviceModelsList())
                                {
                                    string device = models.Where(s => s == m).FirstOrDefault();
                                    if (device != null)
                                    {
                                        model = device;
                                        break;
                                    }
                                }
                                break;
                            }
                        case "buildName"://AndroidBuildName is like TC26CE-11-14.71.10.5TS-OSV-09 or TC53JE-14-003.023.834.420.0-update-04
                            buildName = kv.Value;
                            break;
                        case "androidVersion":
                            androidVer = kv.Value;
                            break;
                        case "updateVersion":
                            // "NA" leaves patchVersion unchanged. Any other value, such as "01"
                            // taken from a build id ending in "-01-MR", becomes the version name.
                            if (kv.Value == "NA") // for ota patch, "updateVersion"="NA"
                            {

                            }
                            else // for full os update, "updateVersion"="*-01-MR"
                            {
                                patchVersion = kv.Value;
                            }
                            break;
                        case "versionName":// for ota patch, use "versionName" to get version name "34.3.1.9"
                            patchVersionCode = kv.Value;
                            break;
                        case "patchDate"://for ota patch this is "2026-01-01"
                            // ParseExact accepts only the year-month-day pattern with dashes and
                            // throws FormatException otherwise, which is not caught here. The
                            // result has a zero time part, so "yyyy-MM-dd" becomes
                            // "yyyyMMdd000000".
                            DateTime dt = DateTime.ParseExact(kv.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            patchCreatetime = dt.ToString("yyyyMMddHHmmss");
                            break;
                        case "minSupportedSDK":
                            minSupportedSDK = kv.Value;
                            break;
                        // The "brand" entry from the manifest reaches this default case and is
                        // ignored.
                        default:
                            break;
                    }
                }
              
            }

            return await BuildRec();


        }

        


        // Get Patch file manifest
        private async Task<Dictionary<string, string>> GetZebraPatchFileManifest(string filePath)
        {

            string content = string.Empty;

            // Uses the same two-handle read as GetPatchFileMetadata, here for the Zebra manifest
            // entry.
            using var zipInputStream = new ZipInputStream(File.OpenRead(filePath));
            using var zipFile = new ZipFile(new FileStream(filePath, FileMode.Open, FileAccess.Read));

            try
            {
                ZipEntry? zipEntry;
                while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                {
                    if (zipEntry.Name == "META-INF/com/symbol/DeviceManifest.xml")
                    {

                        byte[] buffer = new byte[50 * 1024];

                        var entryStream = zipFile.GetInputStream(zipEntry);

                        int byteCount = entryStream.Read(buffer, 0, buffer.Length);

                        using (var reader = new System.IO.BinaryReader(entryStream))
                        {
                            byte[] byteChunk = new byte[byteCount];
                            Array.Copy(buffer, byteChunk, byteCount);

                            content = Encoding.UTF8.GetString(byteChunk);
                            break;
                        }


                    }
                }

                // Parsing runs inside the try, so any XML or lookup error is logged and turns into
                // a null result. A missing manifest entry leaves content empty, LoadXml then
                // throws, and null is returned.
                return ZebraExtractPatchFileManifest(content);
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }

            return null;
        }

        /// <summary>
        /// Builds a flat dictionary from the first product and first build elements of the
        /// manifest. Each value is the first attribute of a child element whose name is a system
        /// property. The dictionary may lack any key whose element is absent, and a repeated
        /// property makes Add throw.
        /// </summary>
        private Dictionary<string, string> ZebraExtractPatchFileManifest(string content)
        {
            Dictionary<string, string>dict=new Dictionary<string, string>();

            XmlDocument xmlDocument = new XmlDocument();
            
            xmlDocument.LoadXml(content);
            // Use DeviceManifest.xml as example
            // get the line that include product name and model
            XmlNode product = xmlDocument.GetElementsByTagName("product")[0];
            // If there is no product element, the indexer yields null and the next line throws a
            // NullReferenceException, which the caller catches.
            XmlNodeList productElements=product.ChildNodes;

            int productElementLength=productElements.Count;

            for(int i=0, j=0;i < productElementLength; i++, j++)
            {

                // Child nodes that are not matching elements, such as text or comment nodes, fall
                // through the switch unchanged. Attributes[0] is used whatever the attribute's
                // name.
                switch (productElements[i].Name)
                {
                    case "ro.product.model":
                        dict.Add("models", productElements[i].Attributes[0].Value);
                        break;
                    case "ro.product.brand":
                        dict.Add("brand", productElements[i].Attributes[0].Value);
                        break;
                    case "ro.product.manufacturer":
                        dict.Add("manufacturer", productElements[i].Attributes[0].Value);
                        break;
                }
              
            }

            
            // get the line that include all build related information

            XmlNode build = xmlDocument.GetElementsByTagName("build")[0];
            XmlNodeList buildElements = build.ChildNodes;

            int buildElementLength = buildElements.Count;

            for (int i = 0, j = 0; i < buildElementLength; i++, j++)
            {
                switch (buildElements[i].Name)
                {
                    case "ro.build.id":
                        dict.Add("buildName", buildElements[i].Attributes[0].Value.ToString());

                        string[]nameFields=buildElements[i].Attributes[0].Value.ToString().Split('-');
                        if (nameFields.Count() > 5)
                        {
                            dict.Add("updateVersion", nameFields[4]);
                        }
                        else
                        {
                            dict.Add("updateVersion", "NA");
                        }
                        break;

                    case "ro.build.version.release":
                        dict.Add("androidVersion", buildElements[i].Attributes[0].Value.ToString());
                        break;

                    case "ro.build.version.incremental":
                        dict.Add("versionName", buildElements[i].Attributes[0].Value.ToString());
                        break;

                    case "ro.build.version.security_patch":
                        dict.Add("patchDate", buildElements[i].Attributes[0].Value.ToString());
                        break;

                    case "ro.build.version.min_supported_target_sdk":
                        dict.Add("minSupportedSDK", buildElements[i].Attributes[0].Value.ToString());
                        break;

                }
            }

            // Keys returned: models, brand, manufacturer, buildName, updateVersion,
            // androidVersion, versionName, patchDate and minSupportedSDK, each only if its element
            // exists.
            return dict;

        }
    }
}
