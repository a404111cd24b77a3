/*
 * Holds the export result, which is created once with the context.
 */
namespace Octopus.Migrator.Core.ExportProcess
{
    public class ExportContext
    {
        public ExportContext()
        {
            Result = new ExportResult();
        }

        public ExportResult Result { get; }
    }
}
