using System;
using System.Collections.Generic;
using System.IO;

namespace IxriTia.WebView2 {
    /// <summary>
    /// Answers the browser's requests from the pinned site, and only for the session's own origin.
    /// </summary>
    sealed class SiteResources {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.Ordinal) {
            [".html"] = "text/html", [".js"] = "text/javascript", [".mjs"] = "text/javascript", [".wasm"] = "application/wasm"
        };
        readonly string root; readonly IReadOnlyDictionary<string, byte[]> site;
        public SiteResources(int port, IReadOnlyDictionary<string, byte[]> site) { root = Origin(port) + "/"; this.site = site; }
        public static string Origin(int port) => "http://127.0.0.1:" + port;
        public bool TryRead(string method, string uri, out byte[] body, out string contentType) {
            body = null; contentType = null;
            // The address is compared as text: no query, fragment, escape or other origin is resolved.
            if (method != "GET" || uri == null || !uri.StartsWith(root, StringComparison.Ordinal) || uri.IndexOfAny(new[] { '?', '#' }) >= 0) return false;
            string path = uri.Length == root.Length ? "index.html" : uri.Substring(root.Length);
            string type; byte[] bytes;
            if (!site.TryGetValue(path, out bytes) || !Types.TryGetValue(Path.GetExtension(path), out type)) return false;
            body = bytes; contentType = type; return true;
        }
    }
}
