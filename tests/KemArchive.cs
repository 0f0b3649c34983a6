using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;

namespace Mideno.LanlaVia.WeltaVik.Tests
{
  // Builds KEM archives at run time from plain XML, as the tests need them
  internal static class KemArchive
  {
    //Schema shipped with the library, copied beside the tests
    public static readonly string SchemaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KemFile.xsd");

    //Encrypts plain XML into the text of a .kem file
    public static string Kem(string key, string xml)
    {
      byte[] keyBytes = new byte[16];
      byte[] upperKey = Encoding.UTF8.GetBytes(key.ToUpperInvariant());
      Array.Copy(upperKey, keyBytes, upperKey.Length);
      using (Aes aes = Aes.Create())
      {
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = keyBytes;
        aes.IV = keyBytes;
        byte[] plain = Encoding.UTF8.GetBytes(xml);
        byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
        return "<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(cipher) + "</CipherValue></CipherData></EncryptedData>";
      }
    }

    //Zips the entries (name, content, name, content, ...) and the schema, if asked, into the given file
    public static string Create(string path, bool withSchema, params string[] entries)
    {
      using (ZipFile zip = new ZipFile())
      {
        if (withSchema)
          zip.AddFile(SchemaPath, "");
        for (int i = 0; i < entries.Length; i += 2)
          zip.AddEntry(entries[i], entries[i + 1], Encoding.UTF8);
        zip.Save(path);
      }
      return path;
    }

    public static string Keys(string prefix)
    {
      return "<EncKeys><PK1>" + prefix + "PK1</PK1><PK2>" + prefix + "PK2</PK2><PK3>" + prefix + "PK3</PK3><DEK>" + prefix + "DEK</DEK>"
        + "<GPK1>" + prefix + "GPK1</GPK1><GPK2>" + prefix + "GPK2</GPK2><GPK3>" + prefix + "GPK3</GPK3><GPK4>" + prefix + "GPK4</GPK4></EncKeys>";
    }

    public static string Meter(string number)
    {
      return "<Meter><MeterNo>" + number + "</MeterNo><SerialNo>S" + number + "</SerialNo><MeterName>Meter " + number + "</MeterName>"
        + "<ConsumptionType>Heat</ConsumptionType><ConfigNo>C1</ConfigNo><ProgramNo>P1</ProgramNo><TypeNo>T1</TypeNo><VendorId>V1</VendorId>"
        + Keys(number) + "</Meter>";
    }

    public static string Device(string deviceType)
    {
      return "<Device><DeviceType>" + deviceType + "</DeviceType><TypeNo>T2</TypeNo><DeviceName>Device 1</DeviceName><SerialNo>D1</SerialNo>"
        + "<VendorId>V2</VendorId>" + Keys("D") + "</Device>";
    }
  }
}
