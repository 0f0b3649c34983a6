using System;
using System.IO;
using Ionic.Zip;

namespace Mideno.LanlaVia.WeltaVik.Zip
{
  public class DotNetZip
  {
    /// <summary>
    /// Returns the folder the files were extracted to. The caller is responsible for deleting it.
    /// </summary>
    public static string Extract(string pathToFile, string extractFolder)
    {
      //Check if file exist
      if (!File.Exists(pathToFile))
        throw new Exception("File does not excist: " + pathToFile);
      
      //Generate temporary extraction folder if (an specific) extractFolder is null
      string tempOutFolder = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(pathToFile));
      // Both extensions are removed from the archive name, so "order.zip.kem" becomes the folder
      // "order" under the temp path or the given folder.
      if (string.IsNullOrEmpty(extractFolder))
      {
       extractFolder = Path.Combine(Path.GetTempPath(), tempOutFolder);
      }
      else
      {
        extractFolder = Path.Combine(extractFolder, tempOutFolder);
      }
      
      //Check and create folder
      if (Directory.Exists(extractFolder))
      {
       // An existing folder is reused. Reading its access-control list throws if that cannot be
       // done, so the failure comes before extraction starts.
       Directory.GetAccessControl(extractFolder);        
      }
      else
      {
       Directory.CreateDirectory(extractFolder);      
      }

      //Extract file to extraction folder
      using (ZipFile zip = ZipFile.Read(pathToFile))
      {
        // by name, using a wildcard:
        zip.ExtractSelectedEntries("name=*.kem",null,extractFolder, ExtractExistingFileAction.OverwriteSilently);
        // Only .kem and .xsd entries are extracted; any file left from an earlier run with the
        // same name is overwritten.
        zip.ExtractSelectedEntries("name=*.xsd", null, extractFolder, ExtractExistingFileAction.OverwriteSilently);
      }

      //Return extract folder
      return extractFolder;
    }
  }
}
