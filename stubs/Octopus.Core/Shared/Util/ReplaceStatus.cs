// Stand-in of the server core: the outcome of writing or importing one item, counted by its Description.
namespace Octopus.Shared.Util
{
    public class ReplaceStatus
    {
        public static readonly ReplaceStatus Created = new ReplaceStatus("Created");
        public static readonly ReplaceStatus Updated = new ReplaceStatus("Updated");
        public static readonly ReplaceStatus Unchanged = new ReplaceStatus("Unchanged");
        public static readonly ReplaceStatus Error = new ReplaceStatus("Error");
        public static readonly ReplaceStatus SkippedNull = new ReplaceStatus("Skipped (null)");
        public static readonly ReplaceStatus SkippedIncomplete = new ReplaceStatus("Skipped (incomplete)");
        public static readonly ReplaceStatus SkippedTooOld = new ReplaceStatus("Skipped (too old)");
        public static readonly ReplaceStatus SkippedNoOverwrite = new ReplaceStatus("Skipped (no overwrite)");
        public static readonly ReplaceStatus SkippedKeyCollision = new ReplaceStatus("Skipped (key collision)");
        public static readonly ReplaceStatus MissingDependencies = new ReplaceStatus("Missing dependencies");

        ReplaceStatus(string description)
        {
            Description = description;
        }

        public string Description { get; }

        public override string ToString()
        {
            return Description;
        }
    }
}
