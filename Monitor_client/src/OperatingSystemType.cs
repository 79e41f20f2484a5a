namespace Monitor_client
{
    /// <summary>
    /// The member order fixes the numeric values, with Windows at 0, so any reordering changes
    /// stored or compared values.
    /// </summary>
    public enum OperatingSystemType
    {
        /// <summary>
        /// Windows OS
        /// </summary>
        Windows,

        /// <summary>
        /// Mac OS
        /// </summary>
        Mac,

        /// <summary>
        /// Unix-like OS (Linux, etc)
        /// </summary>
        Linux
    }
}
