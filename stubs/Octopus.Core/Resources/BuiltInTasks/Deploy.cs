// Stand-in of the server core: the built-in "Deploy" task and the names of its arguments.
namespace Octopus.Core.Resources.BuiltInTasks
{
    public static class Deploy
    {
        public static class Arguments
        {
            public const string DeploymentId = "DeploymentId";
        }
    }
}
