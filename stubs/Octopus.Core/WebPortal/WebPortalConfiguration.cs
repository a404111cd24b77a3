// Stand-in of the server core: the web portal's settings document, stored once under a fixed id.
using Nevermore.Contracts;
using Nevermore.Mapping;
using Octopus.Core.Model;

namespace Octopus.Core.WebPortal
{
    public class WebPortalConfiguration : IId, IHaveCustomId
    {
        public string Id { get; set; }
    }

    public class WebPortalConfigurationMap : DocumentMap<WebPortalConfiguration>
    {
    }

    public static class WebPortalConfigurationStore
    {
        public const string SingletonId = "webportal";
    }
}
