/*
 * Builds the container, resolves the test with its dependencies, and blocks until listening
 * starts.
 */
using System;
using Castle.Windsor;
using UcmaClient;

namespace CallAudioTest
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var container = new WindsorContainer();
            container.Install(new ContainerInstaller());

            var callAudioTest = container.Resolve<CallAudioTest>();
            // Wait rethrows any failure wrapped in an AggregateException.
            callAudioTest.ListenAsync().Wait();

            Console.WriteLine("Press any key to exit ...");
            // Keeps the process alive so incoming calls can still be handled.
            Console.Read();
        }
    }
}
