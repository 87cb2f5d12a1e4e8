namespace QuasaRo.Core.Lib.IO
{
    public static class AllowedFileCheckHelperExtensions
    {
        /// <summary>
        /// Throws FileTypeValidationException when the name and content type are not allowed.
        /// </summary>
        public static void ValidateFile(this IAllowedFileCheckHelper helper, string fileName, string contentType)
        {
            if (!helper.IsAllowed(fileName, contentType))
            {
                throw new FileTypeValidationException($"File is not allowed {fileName}, {contentType}");
            }
        }
    }
}
