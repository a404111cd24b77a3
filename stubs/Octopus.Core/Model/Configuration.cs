// Stand-in of the server core: spaces, subscriptions, dashboards and the configuration documents.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Model.Attachments;

namespace Octopus.Core.Model.Spaces
{
    public class Space : IDocument, INamed, IHaveAttachments
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string LogoAttachmentKey { get; set; }
        public string LogoAttachmentMimeType { get; set; }

        [JsonIgnore]
        public IEnumerable<AttachmentReference> AttachmentReferences => Logo.References(LogoAttachmentKey);
    }

    public class SpaceMap : DocumentMap<Space>
    {
        public SpaceMap()
        {
            Column(x => x.IsDefault);
        }
    }
}

namespace Octopus.Core.Model.Subscriptions
{
    public class Subscription : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public EventNotificationSubscription EventNotificationSubscription { get; set; } = new EventNotificationSubscription();
    }

    /// <summary>Which teams hear of which events.</summary>
    public class EventNotificationSubscription
    {
        public ReferenceCollection EmailTeams { get; } = new ReferenceCollection();
        public ReferenceCollection WebhookTeams { get; } = new ReferenceCollection();
        public EventNotificationSubscriptionFilter Filter { get; set; } = new EventNotificationSubscriptionFilter();
    }

    public class EventNotificationSubscriptionFilter
    {
        public ReferenceCollection Users { get; } = new ReferenceCollection();
        public ReferenceCollection Projects { get; } = new ReferenceCollection();
        public ReferenceCollection Environments { get; } = new ReferenceCollection();
        public ReferenceCollection Tenants { get; } = new ReferenceCollection();
        public ReferenceCollection Tags { get; } = new ReferenceCollection();
    }

    public class SubscriptionMap : DocumentMap<Subscription>
    {
    }
}

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardConfiguration : IDocument, INamed
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserId { get; set; }
        public ReferenceCollection IncludedEnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection IncludedProjectIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();
    }

    public class DashboardConfigurationMap : DocumentMap<DashboardConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Configuration
{
    /// <summary>The server's own certificate (a PKCS #12 blob, base64).</summary>
    public class CertificateConfiguration : IDocument, INamed, IHaveCustomId
    {
        public const string GlobalId = "certificate-global";

        public string Id { get; set; }
        public string Name { get; set; }
        public string CertificateData { get; set; }
        public string Thumbprint { get; set; }

        public void SetX509Certificate(X509Certificate2 certificate)
        {
            CertificateData = Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
            Thumbprint = certificate.Thumbprint;
        }
    }

    public class CertificateConfigurationMap : DocumentMap<CertificateConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Smtp
{
    public class SmtpConfiguration : IId, IHaveCustomId
    {
        public const string SingletonId = "smtp";

        public string Id { get; set; }
    }

    public class SmtpConfigurationMap : DocumentMap<SmtpConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Installation
{
    public class License : IId, IHaveCustomId
    {
        public const string CurrentId = "licenses-current";

        public string Id { get; set; }
        public string LicenseText { get; set; }
    }

    public class LicenseMap : DocumentMap<License>
    {
    }
}

namespace Octopus.Core.Model.NuGet
{
    public class BuiltInRepositoryConfiguration : IId, IHaveCustomId
    {
        public const string SingletonId = "builtinrepository";

        public string Id { get; set; }
    }

    public class IndexedPackage : IId
    {
        public string Id { get; set; }
    }

    public class BuiltInRepositoryConfigurationMap : DocumentMap<BuiltInRepositoryConfiguration>
    {
    }

    public class IndexedPackageMap : DocumentMap<IndexedPackage>
    {
    }
}

namespace Octopus.Core.Model.Features
{
    public class FeaturesConfiguration : IId, IHaveCustomId
    {
        public const string SingletonId = "features";

        public string Id { get; set; }
    }

    public class FeaturesConfigurationMap : DocumentMap<FeaturesConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Server
{
    public class ServerConfiguration : IId, IHaveCustomId
    {
        public const string SingletonId = "server";

        public string Id { get; set; }
    }

    public class ServerConfigurationMap : DocumentMap<ServerConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Extensions
{
    /// <summary>One extension's settings, named by the extension.</summary>
    public class ExtensionConfiguration : IDocument, INamed, IHaveCustomId
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ExtensionConfigurationMap : DocumentMap<ExtensionConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Maintenance
{
    public class MaintenanceConfiguration : IId, IHaveCustomId
    {
        public string Id { get; set; }
    }

    public class MaintenanceConfigurationMap : DocumentMap<MaintenanceConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Upgrades
{
    public class UpgradeAvailability : IId, IHaveCustomId
    {
        public string Id { get; set; }
    }

    public class UpgradeConfiguration : IId, IHaveCustomId
    {
        public string Id { get; set; }
    }

    public class UpgradeAvailabilityMap : DocumentMap<UpgradeAvailability>
    {
        public UpgradeAvailabilityMap()
        {
            IdPrefix = "UpgradeAvailabilities";
        }
    }

    public class UpgradeConfigurationMap : DocumentMap<UpgradeConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Schedules
{
    public class ScheduleConfiguration : IId, IHaveCustomId
    {
        public string Id { get; set; }
    }

    public class ScheduleConfigurationMap : DocumentMap<ScheduleConfiguration>
    {
    }
}

namespace Octopus.Core.Model.Clustering
{
    public class OctopusServerNode : IDocument, INamed
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class OctopusServerNodeMap : DocumentMap<OctopusServerNode>
    {
    }
}
