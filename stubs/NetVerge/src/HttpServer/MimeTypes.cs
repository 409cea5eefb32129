// Replacement of NetVerge's content-type table for the files the editor page loads.
using System;
using System.Collections.Generic;

namespace NetVerge.HttpServer
{
    public static class MimeTypes
    {
        private static readonly Dictionary<string, string> _types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html; charset=utf-8",
            [".htm"] = "text/html; charset=utf-8",
            [".js"] = "application/javascript",
            [".mjs"] = "application/javascript",
            [".css"] = "text/css",
            [".json"] = "application/json",
            [".map"] = "application/json",
            [".txt"] = "text/plain; charset=utf-8",
            [".svg"] = "image/svg+xml",
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif",
            [".ico"] = "image/x-icon",
            [".webp"] = "image/webp",
            [".woff"] = "font/woff",
            [".woff2"] = "font/woff2",
            [".ttf"] = "font/ttf",
        };

        /// <summary>The content type for an extension such as ".js"; unknown ones are "application/octet-stream".</summary>
        public static string GetContentTypeFromExtension(string extension) =>
            extension != null && _types.TryGetValue(extension, out var type) ? type : "application/octet-stream";
    }
}
