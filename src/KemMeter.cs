/*
 * Plain data holder for one meter read from a decrypted .kem document. The decrypter fills each
 * string from a child element of the Meter, and uses an empty string when that element is missing.
 */
namespace Mideno.LanlaVia.WeltaVik
{
  public class KemMeter
  {
    public string OrderId { get; set; }
    public string MeterNumber { get; set; }
    public string SerialNumber { get; set; }
    public string MeterName { get; set; }
    public string ConsumptionType { get; set; }
    public string ConfigNumber { get; set; }
    public string ProgramNumber { get; set; }
    public string TypeNumber { get; set; }
    public string VendorId { get; set; }

    public EncKeys EncryptionKeys { get; set; }
    
    /// <summary>
    /// Key set used by both meters and devices; KemDevice reuses this nested type for its
    /// EncryptionKeys.
    /// </summary>
    public class EncKeys
    {
      public string PrivateKey1 { get; set; }
      public string PrivateKey2 { get; set; }
      public string PrivateKey3 { get; set; }
      public string DataEncryptionKey { get; set; }
      public string GeneralPurposeKey1 { get; set; }
      public string GeneralPurposeKey2 { get; set; }
      public string GeneralPurposeKey3 { get; set; }
      public string GeneralPurposeKey4 { get; set; }
    }
  }
}
