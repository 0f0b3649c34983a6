/*
 * Plain data holder for one device read from a Device element of a decrypted .kem document. Each
 * property only wraps a private field, with no checks. The decrypter fills the strings from child
 * elements and uses an empty string when an element is missing.
 */
namespace Mideno.LanlaVia.WeltaVik
{
  public class KemDevice
  {
    //FIELDS
    #region Fields
    private string m_OrderId;
    private string m_TypeNumber;
    private string m_SerialNumber;
    private string m_DeviceName;
    private string m_VendorId;
    private KemDeviceTypes m_DeviceType;
    private KemMeter.EncKeys m_EncKeys;
    #endregion Fields
    //PROPERTIES
    #region Properties

    public string OrderId
    {
      get { return m_OrderId; }
      set { m_OrderId = value; }
    }

    public KemDeviceTypes DeviceType
    {
      get { return m_DeviceType; }
      set { m_DeviceType = value; }
    }

    public string TypeNumber
    {
      get { return m_TypeNumber; }
      set { m_TypeNumber = value; }
    }

    public string DeviceName
    {
      get { return m_DeviceName; }
      set { m_DeviceName = value; }
    }

    public string SerialNumber
    {
      get { return m_SerialNumber; }
      set { m_SerialNumber = value; }
    }

    public string VendorId
    {
      get { return m_VendorId; }
      set { m_VendorId = value; }
    }

    public KemMeter.EncKeys EncryptionKeys
    {
      get { return m_EncKeys; }
      set { m_EncKeys = value; }
    }

    #endregion Properties

    /// <summary>
    /// The decrypter parses the DeviceType text into these names case-sensitively, so "Repeater"
    /// matches while "repeater" or an empty value makes the whole read fail.
    /// </summary>
    public enum KemDeviceTypes { RadioLinkConcentrator, Repeater, OMNICONConcentrator };
  }
}
