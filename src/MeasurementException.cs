/*
 * Wraps an exception, prefixing its message with a location and keeping it as the inner exception.
 */
using System;

namespace EOLTester
{
  public class MeasurementException : Exception
  {
    public string Location { get; }

    public MeasurementException(Exception ex, string location) : base(location + ": " + ex.Message, ex)
    {
      Location = location;
    }
  }
}
