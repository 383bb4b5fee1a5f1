/*
 * Loads a compressed manifest resource from the executing assembly once, in the static
 * constructor. It stores the output of NativeMethods.Inflate in Data, along with a lock object, a
 * string cache keyed by int and a parsed seed.
 */
#region RZ

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DeviceInterop;

#endregion


namespace Resources {

  internal sealed class ResourceLoader {
    private static readonly string Version;
    private static readonly string SeedText;
    private static readonly byte[] Data;
    private static readonly Dictionary<int, string> Cache;
    private static readonly object SyncRoot;
    private static readonly bool UseCache;
    private static readonly int Seed;

    //
    // Constructors
    //
    static ResourceLoader() {
      Version = "1";
      SeedText = "242";
      Data = null;
      SyncRoot = new object();
      UseCache = false;
      Seed = 0;

      // Version is set to "1" just above, so this branch runs every time: UseCache ends up true
      // and Cache is created.
      if (string.Equals(Version, "1")) {
        UseCache = true;
        Cache = new Dictionary<int, string>();
      }

      Seed = int.Parse(SeedText);

      Assembly assembly = Assembly.GetExecutingAssembly();
      // If no resource has exactly this name, stream is null and reading stream.Length throws. The
      // type initializer then fails, and every later use of ResourceLoader throws
      // TypeInitializationException.
      Stream stream = assembly.GetManifestResourceStream("{ec048296-88b4-43e2-90f2-8ed6d38b2257}");
      try {
        int length = Convert.ToInt32(stream.Length);
        byte[] buffer = new byte[length];
        stream.Read(buffer, 0, length);
        Data = NativeMethods.Inflate(buffer);
        buffer = null;
        stream.Close();
      } finally {
        // The finally block disposes the stream even when Inflate throws. Disposing after Close
        // does no harm.
        if (stream != null) {
          stream.Dispose();
        }
      }
    }
  }
}
