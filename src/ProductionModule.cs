/*
 * Registers the production plugin's services as singletons in a Microsoft ServiceCollection, then
 * copies them into the Prism container. Several interfaces are registered with AddSingletonAlias
 * against one concrete type. For example, ProdEntry backs IProdEntry, operator control and unit
 * trace, and WorkOrderService backs both IWorkOrderService and IProcessRunContextProvider.
 * ProductionRuntimeParticipant hooks into the host runtime and does its only work during
 * initialization.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Eqp3C.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using Plugin.FlowNodes.Production.Persistence;
using Plugin.FlowNodes.Production.Services;

namespace Plugin.FlowNodes.Production
{
    /// <summary>
    /// 生产插件模块入口。
    /// </summary>
    [AutoRegister]
    public class ProductionModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var services = new ServiceCollection();

            // 注册生产服务
            services.AddSingleton<ProdJobStore>();
            services.AddSingleton<ProductionHistoryStore>();
            services.AddSingleton<SqliteLotHistoryStore>();
            // Each alias names a concrete type that is also registered with AddSingleton in this
            // method or in ConfigureManual.
            services.AddSingletonAlias<ILotHistoryStore, SqliteLotHistoryStore>();
            services.AddSingleton<ProdEntry>();
            services.AddSingleton<ProductionRunFactory>();
            services.AddSingleton<ProductionTimeIdentityGenerator>();
            services.AddSingleton<WorkOrderService>();
            services.AddSingletonAlias<IWorkOrderService, WorkOrderService>();
            services.AddSingletonAlias<IProcessRunContextProvider, WorkOrderService>();

            // This call must come before Populate, or the interface aliases and the runtime
            // participant would never reach the Prism container.
            ConfigureManual(services);

            // 桥接到 Prism 容器
            ((IContainerExtension)containerRegistry).Populate(services);
        }

        /// <summary>
        /// These interface aliases point at ProdEntry and ProductionHistoryStore, whose concrete
        /// singletons are registered in RegisterTypes.
        /// </summary>
        private void ConfigureManual(IServiceCollection services)
        {
            services.AddSingletonAlias<IProdEntry, ProdEntry>();
            services.AddSingletonAlias<IProductionOperatorControl, ProdEntry>();
            services.AddSingletonAlias<IProductionUnitTraceService, ProdEntry>();
            services.AddSingletonAlias<IProductionHistoryQueryService, ProductionHistoryStore>();
            services.AddSingleton<ProductionRuntimeParticipant>();
            services.AddSingletonAlias<ISdmRuntimeParticipant, ProductionRuntimeParticipant>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    /// <summary>
    /// Takes part in the runtime lifecycle: on initialization it publishes the current production
    /// projection and logs the active work order. Its start, ready and stop steps complete at once.
    /// </summary>
    internal sealed class ProductionRuntimeParticipant : ISdmRuntimeParticipant
    {
        private readonly IWorkOrderService _workOrderService;
        private readonly ProdEntry _prodEntry;
        private readonly ILogService _logger;

        public ProductionRuntimeParticipant(IWorkOrderService workOrderService, ProdEntry prodEntry, ILogService logger)
        {
            _workOrderService = workOrderService;
            _prodEntry = prodEntry;
            _logger = logger;
            // Marked Critical, and names the five platform plugins it depends on.
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.FlowNodes.Production",
                "生产订单",
                RuntimeCriticality.Critical,
                ["Plugin.Platform.Equipment", "Plugin.Platform.Flow", "Plugin.Platform.Process", "Plugin.Platform.OperationGovernance", "Plugin.Platform.Storage"]);
        }

        public RuntimeParticipantDescriptor Descriptor { get; }

        public Task InitializeAsync(CancellationToken ct)
        {
            // The projection is published before the log line, so the log only follows a
            // successful publish.
            _prodEntry.PublishCurrentProjection();
            // When CurrentWorkOrder is null, the log says no work order is in progress; otherwise
            // it logs that order's WorkOrderId.
            _logger.Info($"生产订单插件初始化完成：当前{(_workOrderService.CurrentWorkOrder == null ? "无进行中工单" : $"工单 {_workOrderService.CurrentWorkOrder.WorkOrderId}")}");
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

        public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
