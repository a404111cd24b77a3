namespace Octopus.Migrator.Core.Pipeline
{
    /// <summary>
    /// Marks a first or final pipeline stage, which runs on a task it starts itself.
    /// </summary>
    public interface IPipelineComponent
    {
    }
}
