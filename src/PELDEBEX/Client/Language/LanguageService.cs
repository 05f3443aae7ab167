using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELDEBEX.Client.Language
{
  /// <summary>The program's texts, read from Strings.txt (key=text lines) beside the program.</summary>
  public static class LanguageService
  {
    private static Dictionary<string, string> s_strings;

    /// <summary>The text of the key; the key itself where the file has none.</summary>
    public static string GetString(string key)
    {
      if (s_strings == null)
        s_strings = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings.txt"))
                        .Where(line => line.Contains("="))
                        .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
      string text;
      return s_strings.TryGetValue(key, out text) ? text : key;
    }
  }
}
