/*
 * Exception the decrypter throws for the failures it reports, tagged with one of three error kinds
 * so callers can branch on ErrorType instead of on message text.
 */
using System;

namespace Mideno.LanlaVia.WeltaVik
{
  public class KemException : Exception
  {
    public enum ErrorTypes { ExtractFailure, CorruptKemFile, InvalidKey };

    public ErrorTypes ErrorType { get; private set; }

    public KemException(ErrorTypes error, string message, Exception innerException)
      : base(message,innerException)
    {
      this.ErrorType = error;
    }

    public KemException(ErrorTypes error, string message)
      : base(message)
    {
      this.ErrorType = error;
    }
  }
}
