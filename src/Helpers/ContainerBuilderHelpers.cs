using Autofac;
using GraphConnector.Services;
using GraphConnector.Services.Convert;
using GraphConnector.Services.Sync;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Helpers
{
    public static class ContainerBuilderHelpers
    {
        /// <summary>
        /// Registers each service for its interface. The event batch coordinator is a single instance
        /// for the whole application, because its collection windows are shared by all event tasks.
        /// </summary>
        public static void RegisterServices(this ContainerBuilder builder)
        {
            builder.RegisterType<ConfigurationProvider>().As<IConfigurationProvider>();
            builder.RegisterType<GraphService>().As<IGraphService>();
            builder.RegisterType<SchemaService>().As<ISchemaService>();
            builder.RegisterType<ConnectionSharedStateService>().As<IConnectionSharedStateService>();
            builder.RegisterType<ExternalItemSyncService>().As<IExternalItemSyncService>();
            builder.RegisterType<ExternalItemConvertService>().As<IExternalItemConvertService>();
            builder.RegisterType<AclConvertService>().As<IAclConvertService>();
            builder.RegisterType<ActivityConvertService>().As<IActivityConvertService>();
            builder.RegisterType<EventBatchCoordinator>().As<IEventBatchCoordinator>().SingleInstance();
            builder.RegisterType<GroupSyncService>().As<IGroupSyncService>();
            builder.Register(c => LogManager.GetLogger(typeof(VaultApplication))).As<ILogger>();
        }
    }
}
