/*
 * Imports a backup into a destination relational store in two transactions: documents first, then
 * raw task logs. The document phase loads existing destination rows into an identity map and
 * matches each source document to a destination or newly allocated id. It caches every source
 * document's JSON in import order, translates compound ids, converts the cached documents through
 * per-type importers and writes attachments. convertCache is shared state: IdentifySourceDocuments
 * fills it and ConvertDocuments reads it, so they must run in that order within one Import call.
 * The task-log phase reuses the document phase's identity map, and the results of both phases are
 * combined and logged.
 */
using Nevermore;
using Nevermore.Contracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Versioning;
using Octopus.Core.WebPortal;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.DocumentImporters;
using Octopus.Migrator.Core.ExportProcess;
using Octopus.Migrator.Core.ImportProcess.SourceProviders;
using Octopus.Migrator.Core.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ReplaceStatus = Octopus.Shared.Util.ReplaceStatus;
using IAttachmentStore = Octopus.Core.Model.Artifacts.IAttachmentStore;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImportController
    {
        readonly ILog log = Log.Octopus();
        private readonly ImporterConfiguration configuration;
        private readonly IRawRelationalStore destinationStore;
        private readonly IAttachmentStore attachmentStore;
        /// <summary>
        /// Importers keyed by document CLR type. A type with no entry is skipped on the destination
        /// side by AddTable and AddOne, and on the source side because GetImporter returns null for
        /// it.
        /// </summary>
        private readonly IDictionary<Type, IImporter> importers;
        private readonly ILoggingConfiguration loggingConfiguration;
        private readonly ServerMetadata exportServerMetadata;
        private readonly IActivityLogConfigurationStore activityLogConfigurationStore;
        private readonly IEventStore eventStore;
        private readonly ImportOrder importOrder;
        /// <summary>
        /// JSON and source file path of each source document that has an importer, in import order.
        /// It is null until IdentifySourceDocuments runs, and ConvertDocuments depends on it being
        /// set.
        /// </summary>
        private List<(string Json, string SourceFilePath)> convertCache;

        public ImportController(
            ImporterConfiguration configuration,
            IRawRelationalStore destinationStore,
            IAttachmentStore attachmentStore,
            ILoggingConfiguration loggingConfiguration,
            ServerMetadata exportServerMetadata,
            IActivityLogConfigurationStore activityLogConfigurationStore,
            IEventStore eventStore)
        {
            this.configuration = configuration;
            this.destinationStore = destinationStore;
            this.attachmentStore = attachmentStore;
            importers = configuration.Importers;
            importOrder = configuration.ImportOrder;
            this.loggingConfiguration = loggingConfiguration;
            this.exportServerMetadata = exportServerMetadata;
            this.activityLogConfigurationStore = activityLogConfigurationStore;
            this.eventStore = eventStore;
        }

        /// <summary>
        /// Runs the document phase and then the task-log phase, each in its own transaction. If the
        /// document phase throws, for example from CommitOperation when errors occur without a
        /// forcing commit behaviour, no task logs are imported and nothing is logged here.
        /// </summary>
        public ImportResult Import(IImportedDocumentSource backup)
        {
            LogConfiguredSettings();

            var context = ImportDocuments(backup);
            // The document phase's identity map is passed on, so server task ids matched there can
            // be remapped when task logs are written.
            var taskLogImportContext = ImportTaskLogs(backup, context.IdentityMap);

            var result = context.Result.Combine(taskLogImportContext.Result);
            
            LogResults(result);
            
            return result;
        }
        
        ImportContext ImportDocuments(IImportedDocumentSource backup)
        {
            using (var transaction = destinationStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update))
            {
                var context = new ImportContext(configuration, transaction, backup, new IdentityMap(transaction),
                    exportServerMetadata);

                // Destination documents must be in the map before source documents are matched, or
                // every source document would be treated as new.
                ExecuteWithTimer(context, "Add destination documents to identity map", AddDestinationDocumentsToIdentityMap);
                ExecuteWithTimer(context, "Match source documents to destination documents or new Ids", IdentifySourceDocuments);

                // Under OnlyLogs only the two identity steps run. Server tasks still receive
                // identities for the task-log phase, but no document is converted and no
                // attachment is written.
                if (configuration.RawLogImportBehaviour != RawLogImportBehaviour.OnlyLogs)
                {
                    ExecuteWithTimer(context, "Identify attachments", IdentifyAttachments);
                    ExecuteWithTimer(context, "Translate compound IDs", TranslateCompoundIds);
                    ExecuteWithTimer(context, "Convert documents", ConvertDocuments);
                    ExecuteWithTimer(context, "Import attachments", ImportAttachments);
                }

                // Errors are counted before the audit event and commit, because CommitOperation
                // needs hasErrors to decide whether to commit or throw.
                var hasErrors = LogErrors(context.Result);

                // The audit event is stored through the same transaction, so it is kept only if
                // this transaction commits.
                AddAuditEvent(context, transaction, "documents");
                CommitOperation(hasErrors, context, transaction);

                return context;
            }
        }
        
        /// <summary>
        /// Runs in a fresh transaction. It writes only when task logs are included,
        /// RawLogImportBehaviour is not NoLogs and this is not a dry run. Errors here never block
        /// the commit.
        /// </summary>
        ImportContext ImportTaskLogs(IImportedDocumentSource backup, IIdentityMap serverTasksIdentityMap)
        {
            using (var transaction = destinationStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update))
            {
                var context = new ImportContext(configuration, transaction, backup, 
                        serverTasksIdentityMap, exportServerMetadata);
                if (configuration.IncludeTaskLogs && 
                    configuration.RawLogImportBehaviour != RawLogImportBehaviour.NoLogs && 
                    configuration.CommitBehavior != ImportCommitBehavior.Rollback)
                {
                    ExecuteWithTimer(context, "Import Raw Task logs", new TaskLogImporter(activityLogConfigurationStore).Import);
                    LogErrors(context.Result);
                    
                    AddAuditEvent(context, transaction, "task logs");

                    transaction.Commit();
                }

                // Committed is set to true both when the logs were committed and when the whole
                // block was skipped.
                context.Result.Committed = true;

                return context;
            }
        }

        void LogResults(ImportResult result)
        {
            ReportHeading("Import Results");
            log.Info(Environment.NewLine + result.ToStringRecursive(0, 3, 3));
            // The colons are escaped because custom TimeSpan formats treat ':' as a literal only
            // when escaped. For example, 75 seconds prints as "00:01:15s". The "hh" specifier
            // shows only the hours component, so days are not shown.
            log.InfoFormat("Import took {0}s", result.Duration.ToString("hh\\:mm\\:ss"));
            ReportHeading("Detailed logging");
            log.InfoFormat("Please look in the Octopus logs directory {0} for detailed logging information",
                loggingConfiguration.LogsDirectory);
        }

        /// <summary>
        /// Returns true when at least one Error status was counted, then logs the total and every
        /// entry of result.Errors. With one error it prints "1 error was encountered". With 1234
        /// errors it prints "1,234 errors were encountered", using the current culture's group
        /// separator.
        /// </summary>
        bool LogErrors(ImportResult result)
        {
            var hasErrors = result.CountOf(ReplaceStatus.Error) > 0;


            if (hasErrors)
            {
                var errorCount = result.CountOf(ReplaceStatus.Error);
                log.ErrorFormat("{0:n0} {1} encountered", errorCount, errorCount > 1 ? "errors were" : "error was");

                foreach (var x in result.Errors)
                    log.Error("  " + x);
            }

            return hasErrors;
        }
        
        /// <summary>
        /// Logs the step heading, runs the step, then adds its elapsed time to ctx.Result.Duration.
        /// The reported import time is therefore the sum of the timed steps only, without commit or
        /// logging time. If the step throws, its time is not added and the exception propagates.
        /// </summary>
        void ExecuteWithTimer(ImportContext ctx, string name, Action<ImportContext> work)
        {
            var timer = Stopwatch.StartNew();
            ReportHeading(name);
            work(ctx);
            timer.Stop();
            log.InfoFormat("Step took {0}s", timer.Elapsed.ToString("hh\\:mm\\:ss"));
            ctx.Result.Duration = ctx.Result.Duration.Add(timer.Elapsed);
        }

        /// <summary>
        /// Handles three modes. CommitDespiteValidationErrors always commits. Rollback never commits, so
        /// disposing the transaction discards it. Any other value commits only when there are no
        /// errors, and throws if there are.
        /// </summary>
        void CommitOperation(bool hasErrors, ImportContext context, IRelationalTransaction transaction)
        {
            if (configuration.CommitBehavior == ImportCommitBehavior.CommitDespiteValidationErrors)
            {
                ReportHeading(hasErrors
                    ? "Document import complete, committing transaction despite errors"
                    : "Document Import complete, committing transaction");
                transaction.Commit();
                context.Result.Committed = true;

                if (hasErrors)
                {
                    log.Warn("");
                    log.Warn("The transaction was committed despite these errors.");
                    log.Warn("This may result in problems later.");
                    log.Warn("Please address each of the errors listed.");
                }

                // Explanations are printed only in this forced-commit branch.
                if (context.Result.Explanations.Any())
                {
                    log.Error(Environment.NewLine);
                    log.Error("Notes");
                    log.Error("-----");
                    log.Error(Environment.NewLine);
                    foreach (var x in context.Result.Explanations)
                    {
                        log.Error(Environment.NewLine);
                        log.Error("  " + x);
                    }

                    log.Error(Environment.NewLine);
                }
            }
            else if (configuration.CommitBehavior == ImportCommitBehavior.Rollback)
            {
                ReportHeading(hasErrors
                    ? "Import would result in the following changes (if forced)"
                    : "Import will result in the following changes if dry-run was not selected");
                context.Result.Committed = false;
            }
            else
            {
                if (hasErrors)
                {
                    log.Error("The transaction will be rolled back");
                    context.Result.Committed = false;
                    // The throw leaves the using block in ImportDocuments, so the transaction is
                    // disposed uncommitted and Import never reaches the task-log phase.
                    throw new ControlledFailureException(
                        $"{context.Result.CountOf(ReplaceStatus.Error):n0} errors were encountered");
                }
                ReportHeading("Document Import complete, committing transaction");
                transaction.Commit();
                context.Result.Committed = true;
            }
        }

        private void AddAuditEvent(ImportContext context, IRelationalTransaction transaction, string importType)
        {
            var evt = Event.Build(EventCategory.Created, null).Append($"Imported {importType} using Octopus migration tools").Build();
            // Details capture the result as it stands when the event is built, so the document
            // phase's event holds only document counts.
            evt.Details = context.Result.ToString();
            eventStore.Store(transaction, evt);
        }

        void LogConfiguredSettings()
        {
            log.Info("Migrator assembly version " + typeof(ImportResult).Assembly.GetInformationalVersion());

            if (configuration.CommitBehavior == ImportCommitBehavior.Rollback)
                log.Info("Performing a dry run (changes will not be committed)");

            if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.NoLogs)
                log.Info("Skipping task log import");
            else if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.OnlyLogs)
                log.Info("Importing just task logs");

            // Oldest equals DateTimeOffset.MinValue when no maximum age is set. Only a later value
            // is reported.
            if (configuration.Oldest > DateTimeOffset.MinValue)
                log.Info("Maxage parameter restricts history to anything after " + configuration.Oldest);
        }

        /// <summary>
        /// Runs after IdentifySourceDocuments, so source and destination entries with these two id
        /// prefixes are already in the map.
        /// </summary>
        static void TranslateCompoundIds(ImportContext context)
        {
            context.IdentityMap.TranslateId("variableset-");
            context.IdentityMap.TranslateId("deploymentprocess-");
        }
        
        void ReportHeading(string heading)
        {
            log.Info("");
            log.Info(heading);
        }

        #region Import steps

        /// <summary>
        /// Loads the destination's existing documents into the identity map. Singleton
        /// configuration rows are loaded by their fixed ids through AddOne, and every other type is
        /// streamed by AddTable. The total counts only the documents the map accepted.
        /// </summary>
        void AddDestinationDocumentsToIdentityMap(ImportContext context)
        {
            var total = 0;

            if (configuration.RawLogImportBehaviour != RawLogImportBehaviour.OnlyLogs)
            {
                total += AddTable<Account>(context);
                total += AddTable<ActionTemplate>(context);
                total += AddTable<ApiKey>(context);
                total += AddTable<Artifact>(context);
                total += AddTable<Certificate>(context);
                total += AddTable<Channel>(context);
                total += AddTable<CommunityActionTemplate>(context);
                total += AddTable<ActionTemplateVersion>(context);
                total += AddOne<License>(context, context.Transaction.Load<License>(License.CurrentId));
                total += AddOne<SmtpConfiguration>(context,
                    context.Transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId));
                total += AddOne<CertificateConfiguration>(context,
                    context.Transaction.Load<CertificateConfiguration>(CertificateConfiguration.GlobalId));
                total += AddOne<FeaturesConfiguration>(context,
                    context.Transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId));
                total += AddOne<ServerConfiguration>(context,
                    context.Transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId));
                total += AddOne<WebPortalConfiguration>(context,
                    context.Transaction.Load<WebPortalConfiguration>(WebPortalConfigurationStore.SingletonId));
                total += AddTable<ExtensionConfiguration>(context);
                total += AddTable<DashboardConfiguration>(context);
                total += AddTable<DeploymentEnvironment>(context);
                total += AddTable<DeploymentProcess>(context);
                total += AddTable<Feed>(context);
                total += AddTable<Interruption>(context);
                total += AddTable<Invitation>(context);
                total += AddTable<LibraryVariableSet>(context);
                total += AddTable<Lifecycle>(context);
                total += AddTable<MachinePolicy>(context);
                total += AddTable<DeploymentTarget>(context);
                total += AddTable<IndexedPackage>(context);
                total += AddTable<OctopusServerNode>(context);
                total += AddTable<Project>(context);
                total += AddTable<ProjectTrigger>(context);
                total += AddTable<ProjectGroup>(context);
                total += AddTable<Release>(context);
                total += AddTable<Team>(context);
                total += AddTable<ScopedUserRole>(context);
                total += AddTable<Space>(context);
                total += AddTable<User>(context);
                total += AddTable<UserRole>(context);
                total += AddTable<Subscription>(context);
                total += AddTable<VariableSet>(context);
                total += AddTable<Event>(context);
                total += AddTable<Deployment>(context);
                total += AddTable<Tenant>(context);
                total += AddTable<TagSet>(context);
                total += AddTable<TenantVariable>(context);
                total += AddTable<Worker>(context);
                total += AddTable<WorkerPool>(context);
            }

            // ServerTask is added in every mode, including OnlyLogs, so task-log import can
            // resolve existing task ids.
            total += AddTable<ServerTask>(context);
            
            log.Info(total == 0 ? "  No destination documents found" : "  " + total + " destination documents added");
        }

        /// <summary>
        /// Streams every row of T's table through the identity map. Rows for which
        /// AddDestinationDocument returns null are dropped and not counted. The method returns 0
        /// without querying when T has no importer.
        /// </summary>
        int AddTable<T>(ImportContext context)
            where T : class, IId
        {
            if (!importers.TryGetValue(typeof(T), out var importerForT))
            {
                log.TraceFormat("  Skipped destination type {0}", typeof(T).Name);
                return 0;
            }

            var typedImporter = importerForT as IImporter<T>;

            var count = 0;
            var source = new CancellationTokenSource();
            foreach (var identity in context.Transaction.Query<T>()
                .Stream()
                .Start(4, source.Token)
                .Then(item => context.IdentityMap.AddDestinationDocument(typedImporter, item), 4)
                .Where(identity => identity != null)
                )
            {
                log.Verbose("  " + identity);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Returns 0 when the singleton row does not exist (item is null), when T has no importer,
        /// or when the map does not add the item. Otherwise it returns 1.
        /// </summary>
        int AddOne<T>(ImportContext context, T item)
            where T : class, IId
        {
            if (item == null)
                return 0;

            if (!importers.TryGetValue(typeof(T), out var importerForT))
            {
                log.TraceFormat("  Skipped destination type {0}", typeof(T).Name);
                return 0;
            }

            var typedImporter = importerForT as IImporter<T>;
            var added = context.IdentityMap.AddDestinationDocument(typedImporter, item);
            if (added == null)
                return 0;

            return 1;
        }

        void IdentifySourceDocuments(ImportContext context)
        {
            // Documents with no importer are dropped. The rest are ordered and grouped by their
            // importer's import order. For example, if environments have a lower order value than
            // projects, every environment is cached and identified before any project.
            var grouped = from item in context.Backup.ReadDocuments().Select(document => new {document, importer = GetImporter(document)})
                          where item.importer != null
                          orderby importOrder.For(item.importer) 
                          group item by importOrder.For(item.importer) into g
                          select g;

            // Saves each document's JSON and source file in import order so ConvertDocuments can
            // replay the same sequence. Under OnlyLogs it also caches documents that are not identified.
            convertCache = new List<(string Json, string SourceFilePath)>();
            // SelectMany flattens the groups back into ascending order, which fixes the sequence
            // ConvertDocuments will follow.
            foreach (var item in grouped.SelectMany(g => g))
            {
                convertCache.Add((item.document.JsonString, item.document.SourceFilePath));
                // Under OnlyLogs only ServerTask documents are matched into the identity map.
                // Every other document is cached but gets no identity.
                if (configuration.RawLogImportBehaviour != RawLogImportBehaviour.OnlyLogs ||
                    item.document.DocumentType == typeof(ServerTask))
                    AddToContext(context, item.importer, item.document);
            }
        }

        /// <summary>
        /// A document is matched only if its importer's Filter accepts it. A
        /// ControlledFailureException is logged as a warning and recorded as an error. Any other
        /// exception propagates and aborts the document phase.
        /// </summary>
        void AddToContext(ImportContext context, IImporter importer, ImportedDocument source)
        {
            try
            {
                log.TraceFormat("  Identifying {0} {1}", source.SourceId, source.Name);
                if (importer.Filter(source, context))
                    context.IdentityMap.MatchImportedDocument(context, importer, source, GetAllocator(context, source));
            }
            catch (ControlledFailureException cfe)
            {
                log.WarnFormat("  {0}", cfe.Message);
                context.Result.AddError(cfe.Message);
            }
        }

        /// <summary>
        /// Chooses how a new id will be produced; the first matching rule wins. The returned
        /// function runs only if the identity map calls it.
        /// </summary>
        Func<string> GetAllocator(ImportContext context, ImportedDocument doc)
        {
            // Types implementing IHaveCustomId keep their source id unchanged.
            if (typeof(IHaveCustomId).IsAssignableFrom(doc.DocumentType))
                return () => doc.SourceId;

            // The space managers team id is derived from the remapped id of the source space, so
            // it follows the space it belongs to.
            if (doc.DocumentType == typeof(Team) && doc.SourceId.StartsWith(Team.SpaceManagersTeamIdPrefix))
                return () => Team.SpaceManagersTeamIdFor(context.IdentityMap.Remap(null, doc.SourceSpaceId));

            if (configuration.CommitBehavior == ImportCommitBehavior.Rollback)
                return () => Guid.NewGuid().ToString().Substring(23, 12); // some allocations can only be 15 chars

            if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.OnlyLogs)
                return () => null;
            
            return () => context.Transaction.AllocateId(doc.DocumentType);
        }

        /// <summary>
        /// Old-format backups are skipped with a warning. Otherwise each attachment key is
        /// remapped, or kept when there is no mapping, and recorded in the map under
        /// AttachmentReference. ImportAttachments later queries that record with RemapOptional.
        /// </summary>
        void IdentifyAttachments(ImportContext context)
        {
            if (context.Backup is LegacyOctopusBackup)
            {
                log.Warn("Attachments cannot be imported from Octopus 2.x backups into this version of Octopus. " +
                         "You must upgrade to an intermediate version first. " +
                         "See http://links.example/Upgrade2To3");
                return;
            }

            foreach (var attachment in context.Backup.ReadAttachments())
            {
                var sourceId = attachment.Key;
                sourceId = context.IdentityMap.RemapOrCurrent(attachment.SpaceId, sourceId);
                log.VerboseFormat("  Mapped attachment key '{0}' to '{1}'", attachment.Key, sourceId);
                context.IdentityMap.MapAttachment(attachment.SpaceId, attachment.Key, typeof(AttachmentReference), sourceId);
            }
        }

        /// <summary>
        /// Rebuilds each document from the cached JSON in the cached order and runs its importer
        /// when Filter accepts it. A ControlledFailureException is counted as an Error status and
        /// the loop continues. Any other exception logs the document JSON and is rethrown, so the
        /// document transaction is disposed uncommitted.
        /// </summary>
        void ConvertDocuments(ImportContext context)
        {
            // Select is deferred, so each document is rebuilt only when the loop reaches it, not
            // all at once.
            var typedDocuments = convertCache.Select(cached =>
            {
                var doc = context.Backup.CreateDocument(cached.Json).FromSourceFile(cached.SourceFilePath);
                return new
                {
                    document = doc,
                    importer = GetImporter(doc)
                };
            });

            foreach (var item in typedDocuments)
            {
                var doc = item.document;
                try
                {
                    log.Verbose("  Converting " + doc.DocumentType.Name + " " + doc.SourceId);

                    // Filter runs again here and is separate from the check in AddToContext, so a
                    // document can be identified but still filtered out at this point.
                    if (!item.importer.Filter(doc, context))
                    {
                        log.TraceFormat("  Filtered out {0}", doc.SourceId);
                        continue;
                    }
                    
                    item.importer.Import(doc, context);
                }
                catch (ControlledFailureException cfe)
                {
                    log.ErrorFormat("  Error importing {0} '{1}' ({2}):", doc.DocumentType.Name, doc.Name, doc.SourceId);
                    log.ErrorFormat("  " + cfe.Message);
                    context.Result.Increment(ReplaceStatus.Error, cfe.Message);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat(ex, "  An unexpected error occurred when processing document with source ID '{0}': {1}", doc.SourceId, ex.Message);
                    log.Info("  The document content was: " + doc.Json);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when the document type has no importer, because TryGetValue leaves the out
        /// value at its default.
        /// </summary>
        IImporter GetImporter(ImportedDocument source)
        {
            importers.TryGetValue(source.DocumentType, out var importer);
            return importer;
        }

        /// <summary>
        /// Writes each attachment to the attachment store under its remapped key. A key with no
        /// mapping is counted as SkippedIncomplete. Existing keys under the Skip action, and every
        /// attachment in a dry run, are skipped without being counted. Each written attachment is
        /// counted by the status Put returns.
        /// </summary>
        void ImportAttachments(ImportContext context)
        {
            foreach (var attachment in context.Backup.ReadAttachments())
            {
                var newKey = context.IdentityMap.RemapOptional(attachment.SpaceId, attachment.Key);
                if (newKey == null)
                {
                    log.WarnFormat("  Skipped " + attachment.Key + " no matching Artifact found in database");
                    context.Result.Increment(ReplaceStatus.SkippedIncomplete, "Attachment");
                    continue;
                }

                using (var input = new MemoryStream(attachment.Bytes))
                {
                    // The overwrite check comes before the dry-run check, so during a dry run an
                    // attachment that already exists is reported as skipped for no-overwrite.
                    if (attachmentStore.Exists(newKey) &&
                        context.ExistingDocumentAction == ExistingDocumentAction.Skip)
                    {
                        log.InfoFormat("     {0} skipped because no overwrites selected", attachment.Key);
                        continue;
                    }

                    if (context.ImportCommitBehavior == ImportCommitBehavior.Rollback)
                    {
                        log.InfoFormat("     {0} skipped because dry-run selected", attachment.Key);
                        continue;
                    }

                    var status = attachmentStore.Put(newKey, input);

                    log.VerboseFormat("  " + status + " " + attachment.Key + " in attachment storage as " + newKey);
                    context.Result.Increment(status, "Attachment");
                }
            }
        }

        #endregion
    }
}
