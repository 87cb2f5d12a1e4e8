namespace QuasaRo.Common.Lib.IO
{
    public static class PathUtil
    {
        /// <summary>
        /// Appends the extension unless the path already ends with it (case-insensitive). The
        /// extension may be given with or without its leading dot.
        /// </summary>
        public static string EnsureExtension(string path, string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return path;
            if (!extension.StartsWith("."))
                extension = "." + extension;
            if (path != null && path.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase))
                return path;
            return path + extension;
        }
    }
}
