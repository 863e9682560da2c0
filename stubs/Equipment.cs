// Stand-in for the host platform's equipment SDK (SDM.Equipment.*), which was never published: only
// the members the plug-in uses. DeviceStateMachine does its real work.
using SDM.Equipment.StateMachines;

namespace SDM.Equipment.StateMachines
{
    public interface IDeviceStateMachine
    {
        string MachineId { get; }
    }

    public interface ITransitionBuilder<TState, TTrigger>
        where TState : struct, Enum
        where TTrigger : struct, Enum
    {
        void Allow(TState from, TTrigger trigger, TState to);
    }

    /// <summary>
    /// A state machine whose transitions come from Configure. Fire takes an allowed trigger and moves
    /// the state; any other trigger goes to OnRejected and leaves the state as it is.
    /// </summary>
    public abstract class DeviceStateMachine<TState, TTrigger> : IDeviceStateMachine
        where TState : struct, Enum
        where TTrigger : struct, Enum
    {
        private readonly Dictionary<(TState From, TTrigger Trigger), TState> _transitions = new();
        private readonly object _gate = new();

        protected DeviceStateMachine(string machineId, string domain, string displayName, TState initialState)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
            MachineId = machineId;
            State = initialState;
            Configure(new TransitionBuilder(_transitions));
        }

        public string MachineId { get; }

        public TState State { get; private set; }

        public bool Fire(TTrigger trigger)
        {
            lock (_gate)
            {
                if (_transitions.TryGetValue((State, trigger), out var next))
                {
                    State = next;
                    return true;
                }
            }

            OnRejected(trigger, State);
            return false;
        }

        public void SyncState(TState state)
        {
            lock (_gate) State = state;
        }

        protected abstract void Configure(ITransitionBuilder<TState, TTrigger> t);

        protected virtual void OnRejected(TTrigger trigger, TState current)
        {
        }

        private sealed class TransitionBuilder(Dictionary<(TState, TTrigger), TState> transitions)
            : ITransitionBuilder<TState, TTrigger>
        {
            public void Allow(TState from, TTrigger trigger, TState to) => transitions[(from, trigger)] = to;
        }
    }
}

namespace SDM.Equipment.Abstractions
{
    public interface IStateMachineRegistry
    {
        void Register(IDeviceStateMachine machine);

        void Unregister(string machineId);
    }
}

namespace SDM.Equipment.States
{
    public enum EquipmentState
    {
        Idle,
        Running,
    }
}

namespace SDM.Equipment.Operation
{
    public enum CommandSource
    {
        Local,
        Remote,
    }

    public enum OperationCommand
    {
        Start,
        Stop,
        Pause,
        Resume,
        Reset,
    }

    public sealed record OperationDecision(bool Allowed, string Message);

    public interface IOperationGate
    {
        OperationDecision CanExecute(OperationCommand command, CommandSource source);
    }
}

namespace SDM.Equipment.Parts
{
    public interface IDevicePartTree
    {
        /// <summary>The equipment's id, or null when the tree holds no equipment.</summary>
        string? EquipmentId { get; }
    }
}
