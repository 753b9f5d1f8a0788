namespace TrimViewer
{
    /// <summary>
    /// Change Message Information for History
    /// </summary>
    public class CmInfo
    {
        /// <summary>
        /// No
        /// </summary>
        public int No { get; set; }

        /// <summary>
        /// Information
        /// </summary>
        public string InfoString { get; set; }
    }
}
