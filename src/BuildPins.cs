using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxriTia.WebView2 {
    static class BuildPins {
        const string Prefix = "site/";
        /// <summary>
        /// The site that the build embedded into this executable, as site path (such as "index.html"
        /// or "sdk/index.mjs") to bytes.
        /// </summary>
        public static IReadOnlyDictionary<string, byte[]> LoadSite() {
            Assembly assembly = typeof(BuildPins).Assembly;
            return assembly.GetManifestResourceNames().Where(name => name.StartsWith(Prefix, StringComparison.Ordinal)).ToDictionary(
                name => name.Substring(Prefix.Length), name => {
                    using (Stream stream = assembly.GetManifestResourceStream(name)) using (MemoryStream copy = new MemoryStream()) {
                        stream.CopyTo(copy); return copy.ToArray();
                    }
                }, StringComparer.Ordinal);
        }
    }
}
