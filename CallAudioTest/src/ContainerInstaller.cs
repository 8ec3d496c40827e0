/*
 * Registers the call audio test's configuration, services and logging with a Windsor container.
 * The configuration section is read once and kept as a singleton, and LoginSettings and
 * AudioSettings are taken from it by factory methods, so any service that needs either gets that
 * section's element. CallAudioTestLyncClientService is registered as the
 * LyncClientService<AudioVideoCall> implementation alongside CallAudioTest, and logging goes
 * through log4net set up from log4net.xml.
 */
using Abp.Castle.Logging.Log4Net;
using Castle.Facilities.Logging;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Microsoft.Rtc.Collaboration.AudioVideo;
using UcmaClient;
using UcmaClient.Config;
using CallAudioTest.Config;

namespace CallAudioTest
{
    public class ContainerInstaller : IWindsorInstaller
    {
        /// <summary>
        /// The factory lambdas run only when a component is first resolved, not during this method,
        /// so a missing or mistyped configuration section shows up at resolve time rather than at
        /// install time.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Register configuration settings.
            container.Register(
                Component.For<CallAudioTestConfig>().UsingFactoryMethod(() =>
                {
                    // The singleton lifestyle means the section is read once and shared by
                    // LoginSettings and AudioSettings.
                    return CallAudioTestConfig.Get();
                }).LifestyleSingleton(),
                Component.For<LoginSettings>().UsingFactoryMethod(() => container.Resolve<CallAudioTestConfig>().Login),
                Component.For<AudioSettings>().UsingFactoryMethod(() => container.Resolve<CallAudioTestConfig>().Audio)
            );

            // Register UCMA services.
            container.Register(
                Component.For<
                    LyncClientService<AudioVideoCall>>().ImplementedBy<CallAudioTestLyncClientService>(),
                Component.For<CallAudioTest>()
            );

            // Register logger.
            container.AddFacility<LoggingFacility>(facility => facility.LogUsing<Log4NetLoggerFactory>().WithConfig("log4net.xml"));
        }
    }
}
