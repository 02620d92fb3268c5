/*
 * Runs the service from the command line with a console log, blocks until Ctrl+C, then stops it.
 * One log instance is shared through the UI environment and the Unity container, and the service
 * gets Initialize before Start.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using PriroRia.Data;
using PriroRia.Services;
using System;
using System.Threading;
using Unity;

namespace ALNEVIO.JaldaVia.Butler
{
    static class Program
    {
        static void Main()
        {
            var log = new ConsoleLog { ShowInformation = true };
            ALNEVIO.JaldaVia.Framework.UI.Model.Environment.Current.Log = log;

            var container = new UnityContainer();
            // Anything resolved from the container as ILog gets this same console log.
            container.RegisterInstance<ILog>(log);

            var butler = new RSButler(container, log, ButlerSettings.Load("settings.xml"));
            butler.Initialize();
            butler.Start();

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process from ending at once, so Stop below still runs.
                e.Cancel = true;
                stopped.Set();
            };
            // Blocks the main thread until the Ctrl+C handler signals.
            stopped.WaitOne();

            butler.Stop();
            // The job loop may still wait out its delay: end the process, as Mono won't while it waits.
            System.Environment.Exit(0);
        }
    }
}
