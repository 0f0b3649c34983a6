/*
 * Opens a zipped .kem package, decrypts each .kem file inside it and turns the result into meter
 * and device objects. GetKemFileContent, and the obsolete DecryptKemFileByPath, extract the
 * package to a folder and find its single .xsd and its .kem files. For each .kem file they load
 * the XML, decrypt the Base64 CipherValue with AES-128 in CBC mode, replace the document with the
 * decrypted XML, validate it against the .xsd, and read the version, meters and devices. The log
 * callback and extraction folder live in fields set by the overloads, and they stay in effect for
 * later calls on the same instance. Steps log through Log, failures are mostly rethrown as
 * KemException, and the extracted folder is deleted in a finally block.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Text;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Mideno.LanlaVia.WeltaVik.Zip;

namespace Mideno.LanlaVia.WeltaVik
{
  public class KemFileDecrypter : IDisposable
  {
    //FIELDS
    #region Fields
    private bool m_Disposed = false;
    /// <summary>
    /// Optional sink for progress and error messages; once an overload sets it, it stays set for
    /// every later call on this instance.
    /// </summary>
    private LogCallBack m_LogCallBack;
    /// <summary>
    /// Parent folder handed to DotNetZip.Extract. When it is null or empty the files go under the
    /// system temp path, into a subfolder named after the package with two extensions removed, so
    /// "order.zip.kem" extracts to "order".
    /// </summary>
    private string m_TempExtractionFolder;
    #endregion Fields

    public KemFileDecrypter()
    {
      KemValidationEventArgs += new ValidationEventHandler(EL_KemValidationEventArgs);
    }
    
    #region Events
    //Define events
    event ValidationEventHandler KemValidationEventArgs;

    //Subscribe to validation error events that occur while validating xml structure after decryption data
    private void EL_KemValidationEventArgs(object sender, ValidationEventArgs e)
    {
      // Called by XmlDocument.Validate for each schema problem; it throws on the first one
      // whatever its Severity, so even a warning aborts the read as CorruptKemFile.
      Log("Error while validating xml structure in .kem file against .xsd:" + Environment.NewLine + e.Severity + ": " + e.Message);
      throw new KemException(KemException.ErrorTypes.CorruptKemFile,"Error while validating xml structure in .kem file against .xsd", e.Exception);      
    }
    #endregion Events

    #region Public functions
    [Obsolete("This function is obsolete. Use the GetKemFileContent(...) instead!")]
    public List<KemMeter> DecryptKemFileByPath(string key, string pathToKemFile, string tempExtractionFolder)
    {
      // Stored in a field, so this folder also applies to later calls on this instance that don't
      // pass one.
      m_TempExtractionFolder = tempExtractionFolder;
      return DecryptKemFileByPath(key, pathToKemFile);
    }

    [Obsolete("This function is obsolete. Use the GetKemFileContent(...) instead!")]
    public List<KemMeter> DecryptKemFileByPath(string key, string pathToKemFile, string tempExtractionFolder, LogCallBack logCallBack)
    {
      m_LogCallBack = logCallBack;
      m_TempExtractionFolder = tempExtractionFolder;
      return DecryptKemFileByPath(key, pathToKemFile);
    }

    [Obsolete("This function is obsolete. Use the GetKemFileContent(...) instead!")]
    public List<KemMeter> DecryptKemFileByPath(string key, string pathToKemFile, LogCallBack logCallBack)
    {
      m_LogCallBack = logCallBack;
      return DecryptKemFileByPath(key, pathToKemFile);
    }

    [Obsolete("This function is obsolete. Use the GetKemFileContent(...) instead!")]
    public List<KemMeter> DecryptKemFileByPath(string key, string pathToKemFile)
    {
      // Same pipeline as GetKemFileContent but returns only the meters; devices and the version
      // number are never read here.
      List<KemMeter> meters = new List<KemMeter>(); 

      string tempExtractFolder = string.Empty;

      //Extracting zip file
      try
      {
        Log("Extracting file: "+pathToKemFile);

        // Returns the folder the .kem and .xsd entries were extracted into; files already there
        // are overwritten.
        tempExtractFolder = DotNetZip.Extract(pathToKemFile, m_TempExtractionFolder);
      }
      catch (Exception ex)
      {
        Log("Error while extracting file. "+ex.Message);

        throw new KemException(KemException.ErrorTypes.ExtractFailure, "Error while extracting .kem file", ex);
      }

      // Stays null if GetFileInfos fails before assigning it, in which case the finally block
      // deletes nothing.
      DirectoryInfo di = null; //see finally block
      try
      {
        //Get files info (.xsd & .kem files): Info + number of kem files.
        Dictionary<FileTypes, FileInfo[]> fileInfos = GetFileInfos(tempExtractFolder, out di);
        int kemFilesCount = fileInfos[FileTypes.Kem].Length;
        // GetFileInfos has already required exactly one .xsd and at least one .kem, so index 0
        // exists in both arrays.
        string kemXsdFileFullName = fileInfos[FileTypes.Xsd][0].FullName;

        //Do decryption on each .kem file
        for (int i = 0; i < kemFilesCount; i++)
        {
          string kemFileFullName = fileInfos[FileTypes.Kem][i].FullName;
          XmlDocument xmlDocument = LoadXMLFile(kemFileFullName);
          Decrypt(key, ref xmlDocument, kemXsdFileFullName);          
          List<KemMeter> metersFromKemFile = GetImportedMetersFromKemFile(xmlDocument);
          meters.AddRange(metersFromKemFile);
          Log("Found " + metersFromKemFile.Count + "meters in " + kemFileFullName);
        }

        return meters;
      }
      finally
      {
        try
        {
          // An exception thrown from this finally block replaces the return value or any exception
          // already raised in the try, so a failed delete turns the call into an ExtractFailure.
          if (di != null)
            di.Delete(true);
        }
        catch (Exception ex)
        {
          Log("Error while trying to delete the temperary folder: " + di.FullName + ":" + Environment.NewLine + ex.Message);
          throw new KemException(KemException.ErrorTypes.ExtractFailure, "Error while trying to delete the temperary folder: " + di.FullName, ex);
        }
      }
    }
    #endregion Public functions

    #region Public functions
    /// <summary>
    /// Extracts, decrypts, validates and parses every .kem file in the package into one
    /// KemFileContent, removing the extracted folder afterwards even when a step throws.
    /// </summary>
    public KemFileContent GetKemFileContent(string key, string pathToKemFile)
    {
      KemFileContent kemFileContent = new KemFileContent();
      string tempExtractFolder = string.Empty;
      //Extracting zip file
      try
      {
        Log("Extracting file: " + pathToKemFile);

        tempExtractFolder = DotNetZip.Extract(pathToKemFile, m_TempExtractionFolder);
      }
      catch (Exception ex)
      {
        Log("Error while extracting file. " + ex.Message);

        throw new KemException(KemException.ErrorTypes.ExtractFailure, "Error while extracting .kem file", ex);
      }

      DirectoryInfo di = null; //see finally block
      try
      {
        //Get files info (.xsd & .kem files): Info + number of kem files.
        Dictionary<FileTypes, FileInfo[]> fileInfos = GetFileInfos(tempExtractFolder, out di);
        int kemFilesCount = fileInfos[FileTypes.Kem].Length;
        string kemXsdFileFullName = fileInfos[FileTypes.Xsd][0].FullName;

        //Do decryption on each .kem file
        for (int i = 0; i < kemFilesCount; i++)
        {
          string kemFileFullName = fileInfos[FileTypes.Kem][i].FullName;
          // Decrypt overwrites this document in place, so the reads below see the decrypted XML,
          // not the encrypted wrapper.
          XmlDocument xmlDocument = LoadXMLFile(kemFileFullName);
          Decrypt(key, ref xmlDocument, kemXsdFileFullName);
          int kemVersion = GetKemFileVersionNumber(xmlDocument);
          // Overwritten for each .kem file, so with several files the result holds the last file's
          // version.
          kemFileContent.KemFileVersion = kemVersion;
          List<KemMeter> metersFromKemFile = GetImportedMetersFromKemFile(xmlDocument);
          kemFileContent.Meters.AddRange(metersFromKemFile);
          // Meters and devices are read with absolute paths under differently named roots, so one
          // document yields items from at most one of the two calls.
          List<KemDevice> devicesFromKemFile = GetImportedDevicesFromKemFile(xmlDocument);
          kemFileContent.Devices.AddRange(devicesFromKemFile);
          Log("Found " + metersFromKemFile.Count + "meters in " + kemFileFullName);
        }
        return kemFileContent;
      }
      finally
      {
        try
        {
          if (di != null)
            di.Delete(true);
        }
        catch (Exception ex)
        {
          Log("Error while trying to delete the temperary folder: " + di.FullName+":"+Environment.NewLine+ex.Message);
          throw new KemException(KemException.ErrorTypes.ExtractFailure, "Error while trying to delete the temperary folder: " + di.FullName, ex);
        }
      }
    }

    public KemFileContent GetKemFileContent(string key, string pathToKemFile, LogCallBack logCallBack)
    {
      // The callback is kept for later calls as well, and an extraction folder set by an earlier
      // call still applies.
      m_LogCallBack = logCallBack;
      return GetKemFileContent(key, pathToKemFile);
    }

    public KemFileContent GetKemFileContent(string key, string pathToKemFile, string tempExtractionFolder)
    {
      m_TempExtractionFolder = tempExtractionFolder;
      return GetKemFileContent(key, pathToKemFile);
    }

    public KemFileContent GetKemFileContent(string key, string pathToKemFile, string tempExtractionFolder, LogCallBack logCallBack)
    {
      m_TempExtractionFolder = tempExtractionFolder;
      m_LogCallBack = logCallBack;
      return GetKemFileContent(key, pathToKemFile);
    }
    #endregion Public functions

    #region Private functions

    /// <summary>
    /// Does nothing when no callback has been set, so logging is optional everywhere.
    /// </summary>
    private void Log(string logText)
    { 
      if(m_LogCallBack != null) 
        m_LogCallBack(logText);
    }
    
    /// <summary>
    /// Builds the 16-byte key from the key string: upper-cased with en-US rules, UTF-8 encoded,
    /// then copied into a 16-byte array. For example, "ab12" becomes the 4 bytes of "AB12" followed
    /// by 12 bytes of 0.
    /// </summary>
    private byte[] GetDecryptedData(string key, byte[] textToDecrypt)
    {
      //Logging:
      Log("Decrypting data:");
      
      // The key is a Unicode (UTF-16) string, but we need bytes.
      string hexValue = key.ToUpper(new CultureInfo("en-US"));

      // UTF-8 can use several bytes per character, so the limit below counts bytes, not
      // characters: 16 ASCII characters pass, 17 are rejected as InvalidKey.
      byte[] keyAsByteArray = System.Text.Encoding.UTF8.GetBytes(hexValue);

      //Is key size correct?
      if (keyAsByteArray.Length > 16)
      {
        Log("Key size is wrong. The key can not be larger than 0x10");
        throw new KemException(KemException.ErrorTypes.InvalidKey, "Key size is wrong. The key can not be larger than 0x10");
      }

      byte[] decryptedData;
      try
      {
        using (RijndaelManaged rijAlg = new RijndaelManaged())
        {
          //Settings
          rijAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
          rijAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
          // A 128-bit key and block size with CBC and PKCS7 padding are the Rijndael settings that
          // match AES-128.
          rijAlg.KeySize = 128;
          rijAlg.BlockSize = 128;

          // A shorter key leaves the rest of this array at 0; a longer one was already rejected
          // above.
          byte[] keyArrayCrypt = new byte[16];

          //Get 0x10 bytes from the key
          Array.Copy(keyAsByteArray, keyArrayCrypt, keyAsByteArray.Length);

          //Set 0x10 bytes key
          rijAlg.Key = keyArrayCrypt;

          //Set InitialisationVector
          rijAlg.IV = keyArrayCrypt;

          //Create decryptor
          ICryptoTransform decryptor = rijAlg.CreateDecryptor();

          //Do decryption
          decryptedData = decryptor.TransformFinalBlock(textToDecrypt, 0, textToDecrypt.Length);
        }
      }
      catch (Exception ex)
      {
        // Any failure here is reported as InvalidKey, such as a padding mismatch from a wrong key
        // or a ciphertext length that isn't a multiple of 16.
        Log("Error while decrypting document: " + ex.Message);
        throw new KemException(KemException.ErrorTypes.InvalidKey, "Error while decrypting document.", ex);
      }

      Log("Decrypted data successfully");
      return decryptedData;
    }

    /// <summary>
    /// LoadXml discards the document's previous contents, so the encrypted wrapper is replaced by
    /// the decrypted XML in the same object the caller holds.
    /// </summary>
    private void LoadXMLDocument(string decryptedXMLAsString, XmlDocument xmlDocument)
    { 
      try
      {
        xmlDocument.LoadXml(decryptedXMLAsString);
      }
      catch(XmlException ex)
      {
        Log("Error while loading decrypted data: " + ex.Message);
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Could not load decrypted data", ex);
      }
    }

    private void ValidateXMLAgainstSchema(string schemaUri, XmlDocument xmlDocument)
    {
      //Validate against .xsd
      XmlReaderSettings settings = new XmlReaderSettings();
      // A null target namespace makes the schema set use the namespace the .xsd itself declares.
      settings.Schemas.Add(null, schemaUri);
      settings.ValidationType = ValidationType.Schema;

      xmlDocument.Schemas = settings.Schemas;
      // Fully qualified because this class declares its own ValidationEventHandler delegate, which
      // the short name would resolve to; Validate reads the Schemas attached just above.
      xmlDocument.Validate(new System.Xml.Schema.ValidationEventHandler(EL_KemValidationEventArgs));

      XmlDeclaration xmldecl;
      // Added only after validation, so it affects how the document is written out, not what is
      // validated or read.
      xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
      xmlDocument.InsertBefore(xmldecl, xmlDocument.DocumentElement);

      Log("XML in kem file validated successfully against .xsd");
    }

    /// <summary>
    /// Base64-decodes the CipherValue text, decrypts it and decodes the bytes as UTF-8; invalid
    /// Base64 raises FormatException from Convert, which is not wrapped into a KemException.
    /// </summary>
    private string Decrypt(string key, string encryptedText)
    {
      ValidateKeyInput(key);

      ValidateEncryptedTextInput(encryptedText);

      // Decrypt the text:
      byte[] textAsByteArray = Convert.FromBase64String(encryptedText);

      //Decrypt data
      byte[] decryptedData = GetDecryptedData(key, textAsByteArray);

      string xmlDocumentAsString = System.Text.Encoding.UTF8.GetString(decryptedData);

      return xmlDocumentAsString;
    }

    /// <summary>
    /// Order matters: the CipherValue is read from the loaded wrapper first, then the document is
    /// overwritten with the decrypted XML, then that XML is validated against the .xsd.
    /// </summary>
    private void Decrypt(string key, ref XmlDocument document, string schemaUri)
    {
      ValidateKeyInput(key);

      ValidateSchemaURI(schemaUri);

      if (document == null)
      {
        Log("XmlDocument input in Decrypt function cannot be null!");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "XmlDocument input in Decrypt function cannot be null!");
      }

      // Takes the first CipherValue element anywhere in the document; when there is none the
      // indexer returns null and the check below reports CorruptKemFile.
      XmlElement base64CipherValueElement = document.GetElementsByTagName("CipherValue")[0] as XmlElement;

      if (base64CipherValueElement == null)
      {
        Log("The CipherValue element was not found!");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "The CipherValue element was not found");
      }

      //Do decryption
      string decryptedXMLAsString = Decrypt(key, base64CipherValueElement.InnerText);

      //Load decrypted xml data into the xml document
      LoadXMLDocument(decryptedXMLAsString, document);
      
      //Validate XML
      ValidateXMLAgainstSchema(schemaUri, document);
    }

    /// <summary>
    /// Keeps the whole-number part of the root's schemaVersion attribute. A missing or empty
    /// attribute gives 1; "2,1" becomes "2.1" and the cut at index 1 gives 2; "3" has no separator
    /// and gives 3. Text such as "v2" fails to convert and is reported as CorruptKemFile.
    /// </summary>
    private int GetKemFileVersionNumber(XmlDocument doc)
    {
      try
      {
        int kemVersion = -1;
        XmlElement root = doc.DocumentElement;
        string versionString = root.Attributes["schemaVersion"] != null ? root.Attributes["schemaVersion"].InnerXml : string.Empty;
        if (string.IsNullOrEmpty(versionString))
        {
          kemVersion = 1;
        }
        else
        {
          //Fix for excel kem file generation tool. It generates a string with "," instead of ".".
          string validString = versionString.Replace(",", ".");
          int indexOfSeperator = validString.IndexOf(".");
          indexOfSeperator = indexOfSeperator == -1 ? validString.Length : indexOfSeperator;
          // The separator index found in the normalised string holds for the original too, because
          // replacing ',' with '.' keeps every position.
          kemVersion = Convert.ToInt32(versionString.Substring(0, indexOfSeperator));
        }
        Log(String.Format("Kem file version: {0}", versionString));
        return kemVersion;
      }
      catch (Exception ex)
      {
        Log(String.Format("Error while reading kem file version number: {0}", ex.Message));
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Error while reading kem file version number.", ex);
      }
    }
    /// <summary>
    /// Builds one KemMeter per Meter child of a root named MetersInOrder; under any other root the
    /// absolute path matches nothing and the list is empty. Every meter gets the root's orderid, or
    /// an empty string when that attribute is absent.
    /// </summary>
    private List<KemMeter> GetImportedMetersFromKemFile(XmlDocument doc)
    {
      try
      {
        List<KemMeter> importedKemMeters = new List<KemMeter>();

        XmlElement root = doc.DocumentElement;

        string orderId = root.Attributes["orderid"] != null ? root.Attributes["orderid"].InnerXml : string.Empty;

        Log("Getting meters from order: "+orderId);

        XmlNodeList meters = root.SelectNodes(@"/MetersInOrder/Meter");

        foreach (XmlNode meter in meters)
        {
          // Missing child elements become empty strings. Values come from InnerXml, so escaped
          // text stays escaped: A&B in the file is returned as "A&amp;B".
          KemMeter kmeter = new KemMeter()
          {
            ConfigNumber = meter["ConfigNo"] != null ? meter["ConfigNo"].InnerXml : string.Empty,
            ConsumptionType = meter["ConsumptionType"] != null ? meter["ConsumptionType"].InnerXml : string.Empty,
            MeterName = meter["MeterName"] != null ? meter["MeterName"].InnerXml : string.Empty,
            MeterNumber = meter["MeterNo"] != null ? meter["MeterNo"].InnerXml : string.Empty,
            OrderId = orderId,
            ProgramNumber = meter["ProgramNo"] != null ? meter["ProgramNo"].InnerXml : string.Empty,
            SerialNumber = meter["SerialNo"] != null ? meter["SerialNo"].InnerXml : string.Empty,
            TypeNumber = meter["TypeNo"] != null ? meter["TypeNo"].InnerXml : string.Empty,
            VendorId = meter["VendorId"] != null ? meter["VendorId"].InnerXml : string.Empty 
          };

          // meter["EncKeys"] itself is not null-checked, so a Meter without EncKeys throws a
          // NullReferenceException that the catch below reports as CorruptKemFile. Missing key
          // elements inside it become empty strings.
          kmeter.EncryptionKeys = new KemMeter.EncKeys()
          {
            PrivateKey1 = meter["EncKeys"]["PK1"] != null ? meter["EncKeys"]["PK1"].InnerXml : string.Empty,
            PrivateKey2 = meter["EncKeys"]["PK2"] != null ? meter["EncKeys"]["PK2"].InnerXml : string.Empty,
            PrivateKey3 = meter["EncKeys"]["PK3"] != null ? meter["EncKeys"]["PK3"].InnerXml : string.Empty,
            DataEncryptionKey = meter["EncKeys"]["DEK"] != null ? meter["EncKeys"]["DEK"].InnerXml : string.Empty,
            GeneralPurposeKey1 = meter["EncKeys"]["GPK1"] != null ? meter["EncKeys"]["GPK1"].InnerXml : string.Empty,
            GeneralPurposeKey2 = meter["EncKeys"]["GPK2"] != null ? meter["EncKeys"]["GPK2"].InnerXml : string.Empty,
            GeneralPurposeKey3 = meter["EncKeys"]["GPK3"] != null ? meter["EncKeys"]["GPK3"].InnerXml : string.Empty,
            GeneralPurposeKey4 = meter["EncKeys"]["GPK4"] != null ? meter["EncKeys"]["GPK4"].InnerXml : string.Empty
          };
          
          importedKemMeters.Add(kmeter);
        }
        
        return importedKemMeters;
      }
      catch (Exception ex)
      {
        Log("Error while generating importable meters: " + ex.Message);
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Error while generating importable meters.", ex);
      }
    }

    /// <summary>
    /// Works like the meter reader, but for Device children of a root named DevicesInOrder, plus a
    /// parsed DeviceType.
    /// </summary>
    private List<KemDevice> GetImportedDevicesFromKemFile(XmlDocument doc)
    {
      try
      {
        List<KemDevice> importedKemDevices = new List<KemDevice>();

        XmlElement root = doc.DocumentElement;

        string orderId = root.Attributes["orderid"] != null ? root.Attributes["orderid"].InnerXml : string.Empty;

        Log("Getting devices from order: " + orderId);

        XmlNodeList devices = root.SelectNodes(@"/DevicesInOrder/Device");

        foreach (XmlNode device in devices)
        {
          string deviceType = device["DeviceType"] != null ? device["DeviceType"].InnerXml : string.Empty;
          // Enum.Parse with ignoreCase false needs an exact name or a numeric value, so "1" gives
          // Repeater. An empty or unknown value throws ArgumentException, which becomes
          // CorruptKemFile.
          KemDevice kemDevice = new KemDevice()
          {
            OrderId = orderId,
            DeviceType = (KemDevice.KemDeviceTypes)Enum.Parse(typeof(KemDevice.KemDeviceTypes), deviceType, false),
            TypeNumber =  device["TypeNo"] != null ? device["TypeNo"].InnerXml : string.Empty,
            DeviceName = device["DeviceName"] != null ? device["DeviceName"].InnerXml : string.Empty,
            SerialNumber = device["SerialNo"] != null ? device["SerialNo"].InnerXml : string.Empty,
            VendorId = device["VendorId"] != null ? device["VendorId"].InnerXml : string.Empty
          };

          // Same rule as for meters: a Device without an EncKeys element fails the whole read.
          kemDevice.EncryptionKeys = new KemMeter.EncKeys()
          {
            PrivateKey1 = device["EncKeys"]["PK1"] != null ? device["EncKeys"]["PK1"].InnerXml : string.Empty,
            PrivateKey2 = device["EncKeys"]["PK2"] != null ? device["EncKeys"]["PK2"].InnerXml : string.Empty,
            PrivateKey3 = device["EncKeys"]["PK3"] != null ? device["EncKeys"]["PK3"].InnerXml : string.Empty,
            DataEncryptionKey = device["EncKeys"]["DEK"] != null ? device["EncKeys"]["DEK"].InnerXml : string.Empty,
            GeneralPurposeKey1 = device["EncKeys"]["GPK1"] != null ? device["EncKeys"]["GPK1"].InnerXml : string.Empty,
            GeneralPurposeKey2 = device["EncKeys"]["GPK2"] != null ? device["EncKeys"]["GPK2"].InnerXml : string.Empty,
            GeneralPurposeKey3 = device["EncKeys"]["GPK3"] != null ? device["EncKeys"]["GPK3"].InnerXml : string.Empty,
            GeneralPurposeKey4 = device["EncKeys"]["GPK4"] != null ? device["EncKeys"]["GPK4"].InnerXml : string.Empty
          };

          importedKemDevices.Add(kemDevice);
        }

        return importedKemDevices;
      }
      catch (Exception ex)
      {
        Log("Error while generating importable devices: " + ex.Message);
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Error while generating importable devices.", ex);
      }
    }

    private XmlDocument LoadXMLFile(string fullFileName)
    {
      try
      {
        //Loggin
        Log("Loading .kem file: " + fullFileName);

        //Koad document
        XmlDocument document = new XmlDocument();
        // Clearing the resolver stops Load from fetching any external DTD or entity while parsing
        // the extracted file.
        document.XmlResolver = null;
        document.Load(fullFileName);
        return document;
      }
      catch (Exception ex)
      {
        Log("Error while creating xml document"+ex.Message);
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Error while creating xml document"+ex.Message, ex);
      }
    }
    #endregion Private functions

    #region File functions
    /// <summary>
    /// Keys of the dictionary GetFileInfos returns.
    /// </summary>
    private enum FileTypes 
    { 
      Xsd, 
      Kem 
    }

    /// <summary>
    /// dirInfo is assigned before any check, and an out parameter writes straight to the caller's
    /// variable, so the caller's finally deletes the folder even when a check here throws.
    /// </summary>
    private Dictionary<FileTypes, FileInfo[]> GetFileInfos(string tempExtractFolder, out DirectoryInfo dirInfo)
    {
      Dictionary<FileTypes, FileInfo[]> fileInfos = new Dictionary<FileTypes, FileInfo[]>();
      //Getting xsd & kem files
      Log("Retrieving file names.");
      FileInfo[] xsd;
      FileInfo[] kems;
      try
      {
        //Make dircetory info
        dirInfo = new DirectoryInfo(tempExtractFolder);

        //Get infos
        xsd = dirInfo.GetFiles("*.xsd");
        // Files come back in the order GetFiles returns them, which has no guaranteed order, and
        // meters from several .kem files are appended in that order.
        kems = dirInfo.GetFiles("*.kem");
      }
      catch (Exception ex)
      {
        Log("Error while retrieving file names: " + ex.Message);
        throw new KemException(KemException.ErrorTypes.ExtractFailure, "Error while retrieving file names.", ex);
      }

      //Check xsd info
      if (xsd.Length != 1)
      {
        // Exactly one .xsd is required; zero, or two and more, both end here as CorruptKemFile.
        Log("The extracted zip.kem file do not conatin a .xsd file.");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "The extracted zip.kem file do not conatin a .xsd file");
      }

      //Checl .kem files is returned
      if (kems.Length == 0)
      {
        // At least one .kem is required; any count above zero is accepted.
        Log("The extracted zip.kem file do not conatin a .kem file.");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "The extracted zip.kem file do not conatin a .kem file.");

      }

      Log("Retrived fileinformation for " + xsd.Length + " .xsd files.");
      Log("Retrived fileinformation for " + kems.Length + " .kem files.");
      fileInfos.Add(FileTypes.Xsd, xsd);
      fileInfos.Add(FileTypes.Kem, kems);
      return fileInfos;
    }
    #endregion File functions

    #region Input validation
    /// <summary>
    /// Rejects a missing or empty CipherValue text before Base64 decoding is tried.
    /// </summary>
    private void ValidateEncryptedTextInput(string encryptedText)
    {
      // The input and encoded text cannot be null:
      if (string.IsNullOrEmpty(encryptedText))
      {
        Log("Encrypted input text cannot be null or empty");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Encrypted input text cannot be null or empty");
      }
    }

    /// <summary>
    /// Checks only that a key is present; its length is checked later in GetDecryptedData, after
    /// encoding.
    /// </summary>
    private void ValidateKeyInput(string key)
    {
      // Check if string key is valid
      if (string.IsNullOrEmpty(key))
      {
        Log("Key validated: - Key cannot be null or empty!");
        throw new KemException(KemException.ErrorTypes.InvalidKey, "Key cannot be null or empty");
      }

      Log("Validated key input: OK!");
    }

    /// <summary>
    /// The path must name an existing file because ValidateXMLAgainstSchema hands it to the schema
    /// set as a location to load.
    /// </summary>
    private void ValidateSchemaURI(string schemaUri)
    {
      // Check if the xml scheme file exists
      if (string.IsNullOrEmpty(schemaUri))
      {
        Log("Validated .xsd input: Input cannot be null or empty");
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "SchemaURI cannot be null or empty");
      }

      if (!File.Exists(schemaUri))
      {
        Log("Validated .xsd input: Can not find: " + schemaUri);
        throw new KemException(KemException.ErrorTypes.CorruptKemFile, "Can not find: " + schemaUri);
      }

      Log("Validated .xsd imput: OK!");
    }
    #endregion Input validation

    #region IDisposable Members

    /// <summary>
    /// Removes the handler the constructor added to KemValidationEventArgs.
    /// </summary>
    public virtual void Dispose()
    {
      if (!m_Disposed)
      {
        // Remove event handlers
        KemValidationEventArgs -= new ValidationEventHandler(EL_KemValidationEventArgs);
      }
    }

    #endregion

    /// <summary>
    /// Receives each Log message; it may stay null, and then nothing is logged.
    /// </summary>
    public delegate void LogCallBack(string logMessage);
    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
  }
}
