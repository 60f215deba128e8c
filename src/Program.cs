/*
 * Hosts the print agent as a Windows service through Topshelf, with an AppManager doing the start
 * and stop work.
 */
using Topshelf;
using Topshelf.Logging;

namespace PELDERIX.ServerConnection
{
    class Program
    {
        static void Main(string[] args)
        {

            // log4net is configured from the application config before the host starts, so startup
            // logging works.
            log4net.Config.XmlConfigurator.Configure();
            HostFactory.Run(x =>
            {
                x.Service<AppManager>(s =>
                {
                    s.ConstructUsing(name => new AppManager());
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                });
                x.RunAsLocalSystem();
                x.StartAutomatically();
                // Restarts the service one minute after the first and second failures; the failure
                // count resets after one day.
                x.EnableServiceRecovery(r =>
                {
                    r.RestartService(1);
                    r.RestartService(1);
                    r.SetResetPeriod(1);
                });

                x.SetDescription("Print Agent 3 Service");
                x.SetDisplayName("Print Agent 3");
                x.SetServiceName("pa3");
            });
        }
    }
}
