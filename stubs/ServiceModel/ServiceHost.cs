// Stand-in for the WCF server hosting types of .NET Framework (ServiceHost, ServiceBehaviorAttribute,
// InstanceContextMode), which the .NET WCF client packages do not carry and CoreWCF is not served.
// Only the members CommMarshalObjectServer uses; it hosts nothing.
namespace System.ServiceModel
{
    /// <summary>How service instances are created for incoming sessions.</summary>
    public enum InstanceContextMode
    {
        PerSession,
        PerCall,
        Single,
    }

    /// <summary>Behaviour settings of a service class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; } = InstanceContextMode.PerSession;

        public ConcurrencyMode ConcurrencyMode { get; set; } = ConcurrencyMode.Single;

        public bool UseSynchronizationContext { get; set; } = true;
    }

    /// <summary>Host of a service type; it only carries its communication state.</summary>
    public class ServiceHost
    {
        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
        }

        public CommunicationState State { get; } = CommunicationState.Created;
    }
}
