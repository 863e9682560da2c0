// Stand-in for Prism (Prism.Ioc, Prism.Modularity, Prism.Events), which no package registry here
// serves: only what the plug-in and the host stand-in use. The container work is handed on to
// Microsoft.Extensions.DependencyInjection.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    /// <summary>
    /// Imitates Prism's container, module and event types over
    /// Microsoft.Extensions.DependencyInjection; registering works only before Build and resolving
    /// only after it.
    /// </summary>
    public interface IContainerRegistry
    {
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        void Register(ServiceDescriptor descriptor);
    }

    /// <summary>Collects registrations until Build, then resolves from the built provider.</summary>
    public sealed class ServiceCollectionContainer : IContainerExtension, IDisposable
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        public void Register(ServiceDescriptor descriptor)
        {
            if (_provider is not null) throw new InvalidOperationException("The container is already built.");
            _services.Add(descriptor);
        }

        public void Build() => _provider = _services.BuildServiceProvider();

        public object Resolve(Type type) =>
            (_provider ?? throw new InvalidOperationException("The container is not built yet.")).GetRequiredService(type);

        public IEnumerable<T> ResolveAll<T>() =>
            (_provider ?? throw new InvalidOperationException("The container is not built yet.")).GetServices<T>();

        public void Dispose() => _provider?.Dispose();
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Events
{
    public abstract class EventBase
    {
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action? _unsubscribe;

        internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
    }

    /// <summary>Delivers each payload synchronously to the subscribers present when it is published.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        /// <summary>
        /// This stub holds a strong reference to each action and takes no thread option or filter,
        /// unlike Prism, whose default Subscribe keeps only a weak reference to the subscriber.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            ArgumentNullException.ThrowIfNull(action);
            lock (_subscribers) _subscribers.Add(action);
            return new SubscriptionToken(() => { lock (_subscribers) _subscribers.Remove(action); });
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers) subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers) subscriber(payload);
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public sealed class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, EventBase> _events = new();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new() =>
            (TEventType)_events.GetOrAdd(typeof(TEventType), _ => new TEventType());
    }
}
