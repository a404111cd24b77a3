/*
 * Registers the Kubernetes extension's services with Autofac when the module loads: a cloud
 * template parser, the action handlers found in this assembly, a deployment action validator and a
 * target types provider, with all but the handlers shared as single instances.
 */
using System.Reflection;
using Autofac;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Actions.CloudTemplates;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using Octopus.Kubernetes.Provider;
using Octopus.Kubernetes.TemplateHandlers;

namespace Octopus.Kubernetes
{
    public class KubernetesModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<KubernetesTemplateHandler>()
                .As<ICanParseCloudTemplate>()
                .SingleInstance();
            // Scans this assembly, so a new IActionHandler class is picked up without edits here;
            // each resolves as the interface or as its own type, once per lifetime scope.
            builder.RegisterAssemblyTypes(ThisAssembly)
                .AssignableTo<IActionHandler>()
                .As<IActionHandler>()
                .AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<KubernetesValidation>()
                .As<IDeploymentActionValidator>()
                .SingleInstance();
            builder.RegisterType<KubernetesTargetTypesProvider>()
                .As<IDeploymentTargetTypesProvider>()
                .SingleInstance();
        }
    }
}
