using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.XtuApplication
{
	[InitializationFixture]
	internal static class ApplicationUnityInitializer
	{
        [InitializationMethod]
		public static void Initialize()
		{
            // The device that persists tuning changes to a local storage
			var appPersistenceDevice = new ApplicationPersistenceDevice();
			IoC.RegisterInstance<IHardwareAccessDevice>("AppPersistence", appPersistenceDevice);
			IoC.RegisterInstance<IAppPersistenceDevice>(appPersistenceDevice);

            // The stop, suspend and resume notifications that the service host raises
            var stateNotification = new ServiceStateNotification();
            IoC.RegisterInstance<IServiceStateNotification>(stateNotification);
            IoC.RegisterInstance(stateNotification);

            // Register our IApplicationPersistence here.  There were to provide interfaces to configure platform settings (Boot Values
            // recording etc.)  This means these really only apply to the client platform as they aren't in the PPR (cause they don't
            // need to be!)  So we have to re-register here so we pick up these dependencies.
            IoC.RegisterSingleton<IApplicationPersistence, ApplicationPersistence>();
            IoC.RegisterSingleton<IControlFilter, ControlFilter>();
            IoC.RegisterSingleton<ITuningAggregation, TuningAggregation>();
            IoC.RegisterSingleton<IDerivedControls, DerivedControls>();
            IoC.RegisterSingleton<IDependencyResolution, DependencyResolution>();
            IoC.RegisterSingleton<IActivationOrdering, ActivationOrdering>();
            IoC.RegisterSingleton<ITuning, XtuTuning>();
            IoC.RegisterSingleton<IMonitoring, XtuMonitoring>();
            IoC.RegisterSingleton<IServiceInformation, ServiceInformation>();

            // Resolving the persistence restores the persisted settings and unlocks the persistence device
            IoC.Resolve<IApplicationPersistence>();
        }   
	}
}
