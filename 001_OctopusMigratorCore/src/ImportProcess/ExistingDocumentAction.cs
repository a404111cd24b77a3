namespace Octopus.Migrator.Core.ImportProcess
{
    /// <summary>
    /// Chooses what happens when an incoming document already has a destination match.
    /// </summary>
    public enum ExistingDocumentAction
    {
        /// <summary>
        /// Overrwite any existing metadata with the incoming source data
        /// </summary>
        Overwrite,
        /// <summary>
        /// Skip source data. Retain current destination metadata
        /// </summary>
        Skip
    }
}
