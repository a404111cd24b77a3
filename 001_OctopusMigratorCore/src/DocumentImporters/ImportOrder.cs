/*
 * Assigns each document importer a numeric rank and refuses to start when any importer has none.
 * The constructor builds a fixed table keyed by concrete importer type. It then checks every
 * importer it is given against that table, so a missing entry fails at construction with a message
 * naming the importer, not later inside For. For returns the rank for an importer's runtime type,
 * and the table's own comments treat lower ranks as imported earlier. Importers that share a rank
 * get no relative order from this table.
 */
using System;
using System.Collections.Generic;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ImportOrder
    {
        /// <summary>
        /// Built once in the constructor and only read after that. Keys are exact runtime types, so
        /// a subclass of a listed importer has no entry of its own.
        /// </summary>
        IDictionary<Type, int> order;

        public ImportOrder(IEnumerable<IImporter> importers)
        {
            // The table has to exist before the check on the next line, because the check reads
            // it.
            order = EstablishOrder();
            AssertOrderSpecifiedForAllImporters(importers);
        }

        /// <summary>
        /// Looks up by importer.GetType(). For a type not in the table the dictionary indexer
        /// throws KeyNotFoundException, which cannot happen for importers that passed the
        /// constructor check.
        /// </summary>
        public int For(IImporter importer)
        {
            return order[importer.GetType()];
        }

        void AssertOrderSpecifiedForAllImporters(IEnumerable<IImporter> importers)
        {
            foreach (var importer in importers)
            {
                var type = importer.GetType();

                if (!order.ContainsKey(type))
                {
                    // Type may be null, and then the message shows NA in place of the imported
                    // document type's name.
                    var importedType = importer.Type == null ? "NA" : importer.Type.Name;

                    throw new ImportOrderNotSpecfiedException("Import order for " + type.Name + " hasn't been specified. Go to " + typeof(ImportOrder).FullName + " and specify the order in such a way that the dependecies of " + importedType + " are imported first.");
                }
            }
        }

        /// <summary>
        /// The collection initializer calls Add for each entry, so listing the same importer type
        /// twice throws ArgumentException when the table is built. Gaps between ranks are allowed:
        /// FeedImporter at 3 sits between the 0 entries and the large group at 5, and
        /// DeploymentTargetImporter at 10 follows that whole group.
        /// </summary>
        IDictionary<Type, int> EstablishOrder()
        {
            return new Dictionary<Type, int>{        
                { typeof(TagSetImporter) , 0}, //TagSets must be imported before user, team, and project group
                { typeof(SpaceImporter), 0 }, //Spaces must be imported before most other documents

                { typeof(FeedImporter), 3 },
                { typeof(UserImporter) , 5 },
                { typeof(TeamImporter) , 5 },
                { typeof(MachinePolicyImporter) , 5 },
                { typeof(CertificateImporter) , 5 },
                { typeof(ExtensionConfigurationImporter) , 5 },                
                { typeof(UserRoleImporter) , 5 },                
                { typeof(ScopedUserRoleImporter) , 5 },
                { typeof(SmtpConfigurationImporter), 5},
                { typeof(LifecycleImporter) , 5 },                
                { typeof(LibraryVariableSetImporter) , 5 },   // Must come before Project             
                { typeof(ProjectGroupImporter) , 5 },           
                { typeof(ServerConfigurationImporter), 5},
                { typeof(WebPortalConfigurationImporter), 5}, //Must be imported before project so the baseurl can be rewroten before project
                { typeof(SubscriptionImporter), 5},
                { typeof(ServerTaskImporter), 5 },
                { typeof(ArtifactImporter), 5 },
                { typeof(ReleaseImporter), 5 },
                { typeof(ProxyImporter), 5},
                { typeof(ProjectTriggerImporter), 5 },
                
                
                { typeof(ProjectImporter) , 5 },                                  
                { typeof(LicenseImporter), 5},
                { typeof(FeaturesConfigurationImporter), 5},
                { typeof(DeploymentEnvironmentImporter) , 5 },                
                { typeof(WorkerPoolImporter), 5},
                { typeof(CertificateConfigurationImporter), 5},
                { typeof(CommunityActionTemplateImporter), 5},
                { typeof(ActionTemplateImporter), 5}, //Must be imported before the deployment process, as we will migrate steps that use step templates to custom action steps, during DeploymentProcessImport
                { typeof(DeploymentProcessImporter), 5 }, 
                { typeof(DashboardConfigurationImporter), 5 }, 
                { typeof(ApiKeyImporter), 5 },
                { typeof(AccountImporter), 5 },
                
                { typeof(DeploymentTargetImporter), 10 },

                { typeof(WorkerImporter), 20 },

                { typeof(VariableSetImporter), 25 },

                { typeof(EventImporter), 30 },
                { typeof(TenantImporter), 80 },
                { typeof(TenantVariableImporter), 100 },
                { typeof(ChannelImporter), 100 },
                { typeof(DeploymentImporter), 110 },
                { typeof(ActionTemplateVersionImporter), 120 },
            };
        }
    }

    /// <summary>
    /// Thrown by the constructor check when an importer's type has no rank. It carries only the
    /// message.
    /// </summary>
    public class ImportOrderNotSpecfiedException : Exception
    {
        public ImportOrderNotSpecfiedException(string message) : base(message)
        {

        }
    }
}
