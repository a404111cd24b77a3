namespace Octopus.Migrator.Core.ImportProcess
{
    /// <summary>
    /// Chooses whether an import is committed, committed despite validation errors, or rolled back.
    /// </summary>
    public enum ImportCommitBehavior
    {
        CommitDespiteValidationErrors,
        Commit,
        Rollback
    }
}
