/*
 * Result of one GetKemFileContent call; the constructor creates empty lists that then collect
 * meters and devices from each .kem file read.
 */
using System.Collections.Generic;

namespace Mideno.LanlaVia.WeltaVik
{
  public class KemFileContent
  {
    public int KemFileVersion { get; set; }
    public List<KemMeter> Meters { get; set; }
    public List<KemDevice> Devices { get; set; }

    public KemFileContent()
    {    
      Meters = new List<KemMeter>();
      Devices = new List<KemDevice>();
    }
  }
}
