/*
 * Runs the migrator from the command line: the first argument picks export, partial-export or
 * import, and the rest are parsed into named options that every step reads through Options. Each
 * command works against a ServerHome built from --home and its stores. Export builds a full or
 * partial exporter configuration and prints the controller's result. Import builds the importers
 * through an Autofac container, picks a legacy backup or an exported folder as its source, and
 * disposes that source afterwards. Both sides derive the key for the exported files from the
 * password through FromPassword.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autofac;
using FluentValidation;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Validation;
using Octopus.Migrator.Core;
using Octopus.Migrator.Core.DocumentImporters;
using Octopus.Migrator.Core.ExportProcess;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Migrator.Core.ImportProcess.SourceProviders;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Versioning;
using static Octopus.Migrator.Core.ExportProcess.ExporterConfiguration;
using static Octopus.Migrator.Core.ExportProcess.PartialExporterConfiguration;

namespace Octopus.Migrator
{
    /// <summary>
    /// The migrator's start: export, partial-export and import against a server home folder.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes are 0 on success, 2 for a missing or unknown command, and 1 for any
        /// exception, of which only the message is written to standard error.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: export|partial-export|import --home DIR [options] (see README.md)");
                return 2;
            }
            var options = Options.Parse(args.Skip(1));
            try
            {
                // The home is read before the command is looked at, so an unknown command given
                // without --home fails with exit code 1 rather than 2.
                var home = new ServerHome(options.Required("home"));
                switch (args[0])
                {
                    case "export":
                    case "partial-export":
                        Console.WriteLine(Export(args[0] == "partial-export", options, home));
                        return 0;
                    case "import":
                        Import(options, home);
                        return 0;
                    default:
                        Console.Error.WriteLine("Unknown command " + args[0]);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static ExportResult Export(bool partial, Options options, ServerHome home)
        {
            var directory = Path.GetFullPath(options.Required("directory"));
            var encryption = FromPassword(options.Required("password"));
            var settings = JsonSettings.ForExportedFiles(encryption);
            // --inline-scripts names an InlineScriptBehaviour member, matched ignoring case; when
            // it is absent the value is CopyToFiles, and an unknown name throws, which Main
            // reports with exit code 1.
            var inline = Enum.Parse<InlineScriptBehaviour>(options.Value("inline-scripts") ?? nameof(InlineScriptBehaviour.CopyToFiles), true);
            var configuration = partial
                ? PartialConfiguration(options, directory, encryption, settings, inline)
                : new ExporterConfiguration(directory, encryption, settings, options.Flag("include-task-logs"), options.Flag("clean"), inline);
            return new ExportController(configuration, home.Store, home.AttachmentStore, new OctopusPhysicalFileSystem(),
                new SystemClock(), home, new EventStore()).Export();
        }

        static PartialExporterConfiguration PartialConfiguration(Options options, string directory, IMasterKeyEncryption encryption,
            JsonSerializerSettings settings, InlineScriptBehaviour inline)
        {
            // --releases takes all, none, one version or a min-max range of versions; with
            // --ignore-history there are no releases to take, so it defaults to none.
            var releases = options.Value("releases") ?? (options.Flag("ignore-history") ? "none" : "all");
            // Only the exact words all and none are special; any other value is read as a version,
            // and ".." marks a range.
            var range = releases == "all" ? ReleaseRangeKind.All
                : releases == "none" ? ReleaseRangeKind.None
                : releases.Contains("..") ? ReleaseRangeKind.BetweenMinAndMaxVersion
                : ReleaseRangeKind.SpecificVersion;
            var bounds = releases.Split("..");
            // Example: "1.2.0..1.5.0" gives min 1.2.0 and max 1.5.0; "1.3.0" splits into one
            // element, so min and max are both 1.3.0; all and none leave both null.
            var min = range == ReleaseRangeKind.All || range == ReleaseRangeKind.None ? null : VersionFactory.CreateSemanticVersion(bounds[0]);
            var max = range == ReleaseRangeKind.BetweenMinAndMaxVersion ? VersionFactory.CreateSemanticVersion(bounds[1]) : min;
            return new PartialExporterConfiguration(directory, encryption, settings, options.Values("projectgroup"),
                options.Values("project"), releases, range, min, max, options.Flag("ignore-history"),
                options.Flag("ignore-deployments"), options.Flag("ignore-tenants"), options.Flag("ignore-certificates"),
                options.Flag("ignore-machines"), options.Flag("include-task-logs"), options.Flag("clean"), inline);
        }

        static void Import(Options options, ServerHome home)
        {
            var importers = CreateImporters();
            var maxAge = options.Value("maxage");
            // Where flags clash, the earlier check wins: --dry-run (roll back) over --force, and
            // --no-logs over --only-logs. --maxage counts days, so 30 puts the cutoff 30 days
            // before now; without it the cutoff is null, and a non-integer throws in int.Parse.
            var configuration = new ImporterConfiguration(importers, new ImportOrder(importers),
                options.Flag("dry-run") ? ImportCommitBehavior.Rollback
                    : options.Flag("force") ? ImportCommitBehavior.CommitDespiteValidationErrors
                    : ImportCommitBehavior.Commit,
                options.Flag("overwrite") ? ExistingDocumentAction.Overwrite : ExistingDocumentAction.Skip,
                maxAge == null ? (DateTimeOffset?)null : DateTimeOffset.UtcNow.AddDays(-int.Parse(maxAge)),
                options.Flag("no-logs") ? RawLogImportBehaviour.NoLogs
                    : options.Flag("only-logs") ? RawLogImportBehaviour.OnlyLogs
                    : RawLogImportBehaviour.Default,
                options.Flag("include-task-logs"));

            ServerMetadata metadata = null;
            IImportedDocumentSource source;
            // --file selects a legacy backup decrypted with the base64 --masterkey; otherwise an
            // exported folder is read with the key derived from --password.
            if (options.Value("file") != null)
            {
                var encryption = new MasterKeyEncryption(Convert.FromBase64String(options.Required("masterkey")));
                source = new LegacyOctopusBackup(options.Value("file"), encryption, JsonSettings.ForLegacyBackups(encryption));
            }
            else
            {
                var directory = options.Required("directory");
                var settings = JsonSettings.ForExportedFiles(FromPassword(options.Required("password")));
                var metadataFile = Path.Combine(directory, "metadata.json");
                // metadata.json is optional; without it the controller gets null metadata.
                if (File.Exists(metadataFile))
                {
                    metadata = JsonConvert.DeserializeObject<ServerMetadata>(File.ReadAllText(metadataFile), settings);
                }
                // FromPassword runs a second time here; because its salt and iteration count are
                // fixed, it gives the same key as the one inside settings.
                source = new ExportedFilesSourceProvider(directory, FromPassword(options.Required("password")),
                    new OctopusPhysicalFileSystem(), settings);
            }

            // The source is disposed even when the import throws, provided it implements
            // IDisposable.
            try
            {
                new ImportController(configuration, home.Store, home.AttachmentStore, home, metadata, home, new EventStore()).Import(source);
            }
            finally
            {
                (source as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Every IImporter class of the migrator, created with the server's validators.
        /// </summary>
        static List<IImporter> CreateImporters()
        {
            // Every concrete IImporter type in the migrator's assembly is registered, along with a
            // generic validator for any document type (under both validator interfaces), the
            // physical file system and the two machine maps, from which the importer constructors
            // are resolved.
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyTypes(typeof(IImporter).Assembly).AssignableTo<IImporter>().As<IImporter>();
            builder.RegisterGeneric(typeof(DocumentValidator<>)).As(typeof(IDocumentValidator<>)).As(typeof(IValidator<>));
            builder.RegisterType<OctopusPhysicalFileSystem>().As<IOctopusFileSystem>();
            builder.RegisterType<DeploymentTargetMap>();
            builder.RegisterType<WorkerMap>();
            using (var container = builder.Build())
            {
                // ToList creates all the importers before the container is disposed at the end of
                // the using block.
                return container.Resolve<IEnumerable<IImporter>>().ToList();
            }
        }

        /// <summary>
        /// The export password becomes the key that encrypts the sensitive values in the files.
        /// </summary>
        static IMasterKeyEncryption FromPassword(string password)
        {
            // PBKDF2 with SHA-256, 10000 iterations and a fixed salt yields a 32-byte key; since
            // the salt never changes, the same password always gives the same key, which lets an
            // import read what an export wrote.
            var key = Rfc2898DeriveBytes.Pbkdf2(password, System.Text.Encoding.UTF8.GetBytes("Octopus.Migrator"), 10000, HashAlgorithmName.SHA256, 32);
            return new MasterKeyEncryption(key);
        }

        class Options
        {
            readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Each "--name" starts an option, and the plain arguments after it become its values;
            /// plain arguments before the first option are dropped. Repeating an option extends its
            /// list: "--project A --project B" gives Values("project") = [A, B]. Names match
            /// ignoring case.
            /// </summary>
            public static Options Parse(IEnumerable<string> args)
            {
                var options = new Options();
                string name = null;
                foreach (var arg in args)
                {
                    if (arg.StartsWith("--"))
                    {
                        name = arg.Substring(2);
                        if (!options.values.ContainsKey(name))
                            options.values[name] = new List<string>();
                    }
                    else if (name != null)
                    {
                        options.values[name].Add(arg);
                    }
                }
                return options;
            }

            /// <summary>
            /// True for an option that was given, with or without values.
            /// </summary>
            public bool Flag(string name) => values.ContainsKey(name);
            public string[] Values(string name) => values.TryGetValue(name, out var list) ? list.ToArray() : new string[0];
            public string Value(string name) => Values(name).FirstOrDefault();
            /// <summary>
            /// Throws when the option is absent or was given with no value; Main turns this into
            /// the message and exit code 1.
            /// </summary>
            public string Required(string name) => Value(name) ?? throw new ControlledFailureException("--" + name + " is required");
        }
    }
}
