// Stand-in for the host program, the Prism-based equipment-control platform that loads plug-ins:
// given a data folder, it registers the platform's core and equipment-side services, loads a
// module (RegisterTypes, build, OnInitialized), runs the runtime participants' lifecycle and hands
// out services.
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Process.Abstractions;
using SDM.Recipe.Abstractions;

namespace SDM.Host;

public sealed class PlatformHost : IAsyncDisposable
{
    private readonly ServiceCollectionContainer _container = new();
    private readonly List<ISdmRuntimeParticipant> _started = new();
    private bool _built;

    public PlatformHost(string dataFolder)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(DataFolder);

        Log = new ConsoleLogService();
        Events = new EventAggregator();
        StateMachines = new StateMachineRegistry();
        Activation = new MachineActivationStandIn();
        Bindings = new StateFlowBindingStandIn();
        Recipes = new RecipeSystemStandIn(Events);
        Preparer = new ProcessStartPreparerStandIn(Recipes);
        Process = new ProcessSystemStandIn();
        Flow = new StateFlowStandIn(Process);
        Projections = new ProjectionSinkStandIn(Log);
        Gate = new OperationGateStandIn();
        Parts = new DevicePartTreeStandIn();
        LoadPorts = new LoadPortAutoJobSource();

        Add<ILogService>(Log);
        Add<IStoragePathService>(new StoragePathService(DataFolder));
        Add<IJsonStore>(new NewtonsoftJsonStore());
        Add<ICfgFile>(new CfgFile(DataFolder));
        Add<IEventAggregator>(Events);
        Add<IStateMachineRegistry>(StateMachines);
        Add<IMachineActivationService>(Activation);
        Add<IStateFlowBindingService>(Bindings);
        Add<IRecipeSystem>(Recipes);
        Add<IProcessStartPreparer>(Preparer);
        Add<IProcessSystem>(Process);
        Add<IStateFlowRunner>(Flow);
        Add<IStateFlowRuntimeMonitor>(Flow);
        Add<IProductionRunProjectionSink>(Projections);
        Add<IOperationGate>(Gate);
        Add<IDevicePartTree>(Parts);
        Add<IProductionAutoJobSource>(LoadPorts);
    }

    public string DataFolder { get; }
    public ConsoleLogService Log { get; }
    public EventAggregator Events { get; }
    public StateMachineRegistry StateMachines { get; }
    public MachineActivationStandIn Activation { get; }
    public StateFlowBindingStandIn Bindings { get; }
    public RecipeSystemStandIn Recipes { get; }
    public ProcessStartPreparerStandIn Preparer { get; }
    public ProcessSystemStandIn Process { get; }
    public StateFlowStandIn Flow { get; }
    public ProjectionSinkStandIn Projections { get; }
    public OperationGateStandIn Gate { get; }
    public DevicePartTreeStandIn Parts { get; }
    public LoadPortAutoJobSource LoadPorts { get; }

    /// <summary>RegisterTypes, then the container is built, then OnInitialized.</summary>
    public void Load(IModule module)
    {
        if (_built) throw new InvalidOperationException("Modules are loaded before the container is built.");
        module.RegisterTypes(_container);
        _container.Build();
        _built = true;
        module.OnInitialized(_container);
    }

    public T Resolve<T>() where T : notnull => (T)_container.Resolve(typeof(T));

    /// <summary>Runs InitializeAsync, StartAsync and OnApplicationReadyAsync of every participant.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        var participants = _container.ResolveAll<ISdmRuntimeParticipant>().ToArray();
        foreach (var participant in participants) await participant.InitializeAsync(ct);
        foreach (var participant in participants)
        {
            await participant.StartAsync(ct);
            _started.Add(participant);
        }
        foreach (var participant in participants) await participant.OnApplicationReadyAsync(ct);
    }

    /// <summary>Runs StopAsync of every started participant, the last started first.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        for (var index = _started.Count - 1; index >= 0; index--) await _started[index].StopAsync(ct);
        _started.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _container.Dispose();
    }

    private void Add<TService>(TService instance) where TService : class =>
        _container.Register(ServiceDescriptor.Singleton(instance));
}
