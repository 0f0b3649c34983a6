/*
 * xUnit tests that use KemArchive to build encrypted KEM archives in a temporary folder for each
 * test. They run KemFileDecrypter or DotNetZip.Extract on those archives and check the parsed
 * meters, devices and version, the error type of each refusal, and that the extraction folder is
 * left empty. xUnit creates a new instance for each test, so the constructor and Dispose give
 * every test fresh folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mideno.LanlaVia.WeltaVik.Zip;
using Xunit;

namespace Mideno.LanlaVia.WeltaVik.Tests
{
  public class KemFileDecrypterTests : IDisposable
  {
    /// <summary>
    /// KemArchive.Kem encrypts with this same key, upper-cased into a 16-byte AES key, so a
    /// 17-character key in the refusal tests is one character too long.
    /// </summary>
    private const string c_Key = "1a2b3c4d5e6f7081";
    //Each test gets its own folders: Mono refuses Directory.GetAccessControl on an existing extraction folder
    private readonly string m_WorkFolder = Path.Combine(Path.GetTempPath(), "kemtest-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The extraction folder sits inside the work folder, so deleting the work folder in Dispose
    /// also removes anything left in it.
    /// </summary>
    private readonly string m_ExtractFolder;
    /// <summary>
    /// Counts the archives this instance has made; the count goes into each archive's file name.
    /// </summary>
    private int m_Archives;

    public KemFileDecrypterTests()
    {
      m_ExtractFolder = Path.Combine(m_WorkFolder, "extract");
      Directory.CreateDirectory(m_ExtractFolder);
    }

    public void Dispose()
    {
      Directory.Delete(m_WorkFolder, true);
    }

    private string Archive(bool withSchema, params string[] entries)
    {
      // The prefix increment makes the first archive order1.zip.kem, and the extraction test
      // depends on that name.
      return KemArchive.Create(Path.Combine(m_WorkFolder, "order" + ++m_Archives + ".zip.kem"), withSchema, entries);
    }

    private string MetersArchive(string meters)
    {
      return Archive(true, "meters.kem", KemArchive.Kem(c_Key, meters));
    }

    private KemException Refusal(string key, string path)
    {
      // Returns the thrown exception so each test can check its ErrorType; this overload takes no
      // log callback.
      return Assert.Throws<KemException>(() => new KemFileDecrypter().GetKemFileContent(key, path, m_ExtractFolder));
    }

    #region Jobs
    [Fact]
    public void GetKemFileContent_ReadsMetersAndDevices()
    {
      string path = Archive(true,
        "meters.kem", KemArchive.Kem(c_Key, "<MetersInOrder orderid=\"O1\" schemaVersion=\"2\">" + KemArchive.Meter("M1") + KemArchive.Meter("M2") + "</MetersInOrder>"),
        "devices.kem", KemArchive.Kem(c_Key, "<DevicesInOrder orderid=\"O2\" schemaVersion=\"2\">" + KemArchive.Device("Repeater") + "</DevicesInOrder>"));
      List<string> log = new List<string>();

      // log.Add collects the messages the decrypter reports, and the assertion below requires at
      // least one.
      KemFileContent content = new KemFileDecrypter().GetKemFileContent(c_Key, path, m_ExtractFolder, log.Add);

      Assert.Equal(2, content.KemFileVersion);
      // The meters are sorted before comparing because the tests do not rely on the order in which
      // they come back.
      Assert.Equal(new[] { "M1", "M2" }, content.Meters.Select(m => m.MeterNumber).OrderBy(n => n));
      KemMeter meter = content.Meters.Single(m => m.MeterNumber == "M2");
      Assert.Equal(new[] { "O1", "SM2", "Meter M2", "Heat", "C1", "P1", "T1", "V1" },
        new[] { meter.OrderId, meter.SerialNumber, meter.MeterName, meter.ConsumptionType, meter.ConfigNumber, meter.ProgramNumber, meter.TypeNumber, meter.VendorId });
      KemMeter.EncKeys keys = meter.EncryptionKeys;
      Assert.Equal(new[] { "M2PK1", "M2PK2", "M2PK3", "M2DEK", "M2GPK1", "M2GPK2", "M2GPK3", "M2GPK4" },
        new[] { keys.PrivateKey1, keys.PrivateKey2, keys.PrivateKey3, keys.DataEncryptionKey, keys.GeneralPurposeKey1, keys.GeneralPurposeKey2, keys.GeneralPurposeKey3, keys.GeneralPurposeKey4 });
      KemDevice device = Assert.Single(content.Devices);
      Assert.Equal(KemDevice.KemDeviceTypes.Repeater, device.DeviceType);
      Assert.Equal(new[] { "O2", "T2", "Device 1", "D1", "V2", "DDEK", "DGPK4" },
        new[] { device.OrderId, device.TypeNumber, device.DeviceName, device.SerialNumber, device.VendorId, device.EncryptionKeys.DataEncryptionKey, device.EncryptionKeys.GeneralPurposeKey4 });
      Assert.NotEmpty(log);
      // After the decrypter has finished, the extraction folder must be empty again.
      Assert.Empty(Directory.GetFileSystemEntries(m_ExtractFolder));
    }

    [Fact]
    public void DecryptKemFileByPath_ReturnsMeters()
    {
      string path = MetersArchive("<MetersInOrder orderid=\"O1\">" + KemArchive.Meter("M1") + "</MetersInOrder>");

#pragma warning disable CS0618
      List<KemMeter> meters = new KemFileDecrypter().DecryptKemFileByPath(c_Key, path, m_ExtractFolder);
#pragma warning restore CS0618

      Assert.Equal("M1DEK", Assert.Single(meters).EncryptionKeys.DataEncryptionKey);
      Assert.Empty(Directory.GetFileSystemEntries(m_ExtractFolder));
    }

    [Fact]
    public void Extract_PutsKemAndXsdEntriesIntoFolderNamedAfterFile()
    {
      string path = Archive(true, "a.kem", "<a/>", "b.kem", "<b/>", "readme.txt", "text");

      string folder = DotNetZip.Extract(path, m_ExtractFolder);

      // The folder is named after the archive up to its first dot, so order1.zip.kem gives order1.
      Assert.Equal(Path.Combine(m_ExtractFolder, "order1"), folder);
      // readme.txt must not be extracted; with ordinal order the upper-case KemFile.xsd sorts
      // before a.kem.
      Assert.Equal(new[] { "KemFile.xsd", "a.kem", "b.kem" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }
    #endregion Jobs

    #region Refusals
    [Fact]
    public void ExtractFailure_ForMissingFileOrNoZip()
    {
      // A file that does not exist and a file that is not a zip must both fail as extraction
      // errors.
      Assert.Equal(KemException.ErrorTypes.ExtractFailure, Refusal(c_Key, Path.Combine(m_WorkFolder, "missing.zip.kem")).ErrorType);
      string noZip = Path.Combine(m_WorkFolder, "nozip.zip.kem");
      File.WriteAllText(noZip, "not a zip");
      Assert.Equal(KemException.ErrorTypes.ExtractFailure, Refusal(c_Key, noZip).ErrorType);
    }

    [Fact]
    public void InvalidKey_ForEmptyTooLongOrWrongKey()
    {
      string path = MetersArchive("<MetersInOrder>" + KemArchive.Meter("M1") + "</MetersInOrder>");

      // The keys tried are an empty key, a 17-character key and a key that does not match the
      // encryption.
      Assert.Equal(KemException.ErrorTypes.InvalidKey, Refusal("", path).ErrorType);
      Assert.Equal(KemException.ErrorTypes.InvalidKey, Refusal("0123456789abcdef0", path).ErrorType);
      Assert.Equal(KemException.ErrorTypes.InvalidKey, Refusal("wrong", path).ErrorType);
    }

    [Fact]
    public void CorruptKemFile_ForMissingPartsOrBadContent()
    {
      string meters = KemArchive.Kem(c_Key, "<MetersInOrder>" + KemArchive.Meter("M1") + "</MetersInOrder>");
      // The cases are an archive without the schema, an archive with no entries, encrypted data
      // without a cipher value, a meter with only keys, and a device of type Router.
      string[] archives =
      {
        Archive(false, "meters.kem", meters),
        Archive(true),
        Archive(true, "meters.kem", "<EncryptedData/>"),
        MetersArchive("<MetersInOrder><Meter>" + KemArchive.Keys("M1") + "</Meter></MetersInOrder>"),
        Archive(true, "devices.kem", KemArchive.Kem(c_Key, "<DevicesInOrder>" + KemArchive.Device("Router") + "</DevicesInOrder>"))
      };
      foreach (string path in archives)
        Assert.Equal(KemException.ErrorTypes.CorruptKemFile, Refusal(c_Key, path).ErrorType);
    }
    #endregion Refusals

    /// <summary>
    /// A schemaVersion of "2,1" gives 2 and "12" gives 12; without the attribute the version is 1.
    /// </summary>
    [Theory]
    [InlineData(" schemaVersion=\"2,1\"", 2)]
    [InlineData(" schemaVersion=\"12\"", 12)]
    [InlineData("", 1)]
    public void KemFileVersion_TakesMajorNumberOrOne(string attribute, int version)
    {
      string path = MetersArchive("<MetersInOrder" + attribute + ">" + KemArchive.Meter("M1") + "</MetersInOrder>");

      Assert.Equal(version, new KemFileDecrypter().GetKemFileContent(c_Key, path, m_ExtractFolder).KemFileVersion);
    }
  }
}
