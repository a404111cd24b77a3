namespace Octopus.Migrator.Core.ImportProcess
{
    /// <summary>
    /// Defines the strategy for importing raw task logs
    /// </summary>
    public enum RawLogImportBehaviour
    {
        /// <summary>
        /// Use the behaviour detailed in the ImportMappingOptions
        /// </summary>
        Default,
        /// <summary>
        /// Only import the raw task log lines
        /// </summary>
        OnlyLogs,
        /// <summary>
        /// Don't import the raw task log lines
        /// </summary>
        NoLogs
    }
}
