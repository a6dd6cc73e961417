/*
 * Keeps one shared upload handler for .NET 4.7 agents and forwards transfer calls to it. AddFile
 * replaces the handler only when none exists, or when the current one has finished and the new
 * file name differs. The two Start methods run on the handler AddFile last created, so AddFile
 * must have created one first.
 */
using DordaZo.Helpers;
using DordaZo.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;

namespace DordaZo.Services
{
 /// <summary>
 /// File upload handler for .Net 4.7 agents
 /// </summary>
 class FileUploadWinService
 {
  private static FileUploadWinService instance;
  public FileUploadWinHandler FileUploadHandler;
  public static FileUploadWinService Instance
  {
   get
   {
    if (instance == null)
    {
     instance = new FileUploadWinService();
    }
    return instance;
   }
  }
  private FileUploadWinService()
  {
   if (instance == null)
   {
    instance = this;
   }
  }
  /// <summary>
  /// Example: after a.bin finishes, AddFile for "a.bin" returns false and AddFile for "b.bin"
  /// returns true. While an upload is still running, every call returns false.
  /// </summary>
  public bool AddFile(string p_filepath, string filename, int filesize, string deviceid, string deviceGuid)
  {
   if (FileUploadHandler == null || (FileUploadHandler.Finished && !FileUploadHandler.MFileName.Equals(filename)))
   {
    FileUploadHandler = new FileUploadWinHandler(p_filepath, filename, filesize, deviceid, deviceGuid);
    return true;
   }
   return false;
  }
  public async Task StartTransAsync(IProgress<double> progress)
  {
   await FileUploadHandler.StartTransAsync(progress);
  }
  public async Task StartFileAsync(IProgress<double> progress)
  {
   await FileUploadHandler.StartFileAsync(progress);
  }
 }
}
