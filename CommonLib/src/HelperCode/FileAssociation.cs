namespace CommonLib.HelperCode
{
    /// <summary>
    /// Describes a file association that allows an application to handle a file type.
    /// </summary>
    public class FileAssociation
    {
        /// <summary>
        /// Gets or sets the file extension - must start with a '.'
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the unique programmatic name for the file type
        /// </summary>
        public string ProgId { get; set; }

        /// <summary>
        /// Gets or sets a description of the file type (visible from explorer)
        /// </summary>
        public string FileTypeDescription { get; set; }

        /// <summary>
        /// Gets or sets the executable file of an executable that is associated with the file type.
        /// </summary>
        public string ExecutableFilePath { get; set; }
    }
    //// End of public class FileAssociation
} //// End of namespace
