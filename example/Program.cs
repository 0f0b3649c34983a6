/*
 * Takes a key and the path of a KEM file from the command line, decrypts the file and prints its
 * version, each meter and each device with its data encryption key. Exit code 0 means success, 1 a
 * KEM error and 2 wrong arguments.
 */
using System;
using Mideno.LanlaVia.WeltaVik;

namespace KemExample
{
  // Reads a KEM file: KemExample <key> <path to KEM file>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length != 2)
      {
        Console.Error.WriteLine("Usage: KemExample <key> <path to KEM file>");
        // Exit code 2 marks a usage error, so callers can tell it apart from a decryption failure,
        // which returns 1.
        return 2;
      }

      try
      {
        // Console.WriteLine is passed as the third argument, so each string the decrypter hands to
        // that callback is printed to standard output.
        KemFileContent content = new KemFileDecrypter().GetKemFileContent(args[0], args[1], Console.WriteLine);

        Console.WriteLine("Version: " + content.KemFileVersion);
        foreach (KemMeter meter in content.Meters)
          Console.WriteLine("Meter: order {0}, number {1}, serial {2}, name {3}, DEK {4}", meter.OrderId, meter.MeterNumber, meter.SerialNumber, meter.MeterName, meter.EncryptionKeys.DataEncryptionKey);
        foreach (KemDevice device in content.Devices)
          Console.WriteLine("Device: type {0}, name {1}, serial {2}, DEK {3}", device.DeviceType, device.DeviceName, device.SerialNumber, device.EncryptionKeys.DataEncryptionKey);
        return 0;
      }
      catch (KemException ex)
      {
        // Only KemException is caught, so any other exception still ends the program with an
        // unhandled error.
        Console.Error.WriteLine(ex.ErrorType + ": " + ex.Message);
        return 1;
      }
    }
  }
}
