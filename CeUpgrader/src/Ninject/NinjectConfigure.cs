using CeUpgrader.Logger;
using CeUpgrader.SaveLoadProviders;
using CeUpgraderCommon;

using Ninject;


namespace CeUpgrader.Ninject
{
	internal static class NinjectConfigure
	{
		internal static IKernel ConfigureKernel()
		{
			var ninjectKernel = new StandardKernel();

			// Ниндзя для работы с логгером

			ninjectKernel.Bind<LoggerFactory>().ToSelf().InSingletonScope();
			// Each injected logger is named after the class that requested it, so this binding
			// needs a parent request and cannot be resolved directly from the kernel.
			ninjectKernel.Bind<ILogger>().ToMethod(context => new FileLogger(context.Request.ParentRequest.Service.Name));

			// Ниндзя для работы с библиотеками
			ninjectKernel.Bind<DynamicLibStorage>().ToSelf().InSingletonScope();

			// Ниндзя для работы с провайдерами, которые сохраняют и загружают файлы в разных форматах
			ninjectKernel.Bind<SettingsProvider>().ToSelf();
			ninjectKernel.Bind<ConnectionLibProvider>().ToSelf().InSingletonScope();
			ninjectKernel.Bind<DevicesProvider>().ToSelf();
			ninjectKernel.Bind<SessionProvider>().ToSelf();
			ninjectKernel.Bind<StatisticsProvider>().ToSelf();

			// A single Flasher is shared across the application.
			ninjectKernel.Bind<Flasher.Flasher>().ToSelf().InSingletonScope();
			

			return ninjectKernel;
		}
	}


}
