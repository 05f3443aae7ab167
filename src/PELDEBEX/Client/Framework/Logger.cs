/*
 * Writes errors to the trace listeners, with the message followed directly by the exception's
 * text.
 */
using System;
using System.Diagnostics;

namespace PELDEBEX.Client.Framework
{
  public static class Logger
  {
    public static void Error(string message, Exception ex)
    {
      Trace.TraceError("{0}{1}", message, ex);
    }
  }
}
