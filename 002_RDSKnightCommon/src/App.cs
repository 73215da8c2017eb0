namespace RDS_Knight_Common_Code
{
    /// <summary>
    /// One application of a security mode's list of disallowed applications.
    /// </summary>
    public class App
    {
        public string Path;

        /// <summary>
        /// The file's name without its folder, as DisallowRun expects it. Both separators are cut,
        /// since the settings hold Windows paths.
        /// </summary>
        public string FileName
        {
            get
            {
                return Path.Substring(Path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            }
        }
    }
}
