/*
 * Entry point: configures log4net from the application configuration, runs one update pass and
 * exits, with any exception escaping that pass logged by a global handler.
 */
using log4net;
using log4net.Config;
using IxdeLia.Services;
using System;

namespace IxdeLia
{
    class Program
    {
        static void Main(string[] args)
        {

            // Registered first so that exceptions from configuration or the update pass still get
            // logged.
            AppDomain.CurrentDomain.UnhandledException += GlobalExceptionHandler;

            XmlConfigurator.Configure();
            ILog _log = LogManager.GetLogger("Program");
            _log.Info("Started");

            UpdateService updateService = new UpdateService();
            updateService.Execute();

            _log.Info("Exiting");
        }

        static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            LogManager.GetLogger("Program").Info(string.Format("GlobalExceptionHandler {0}", e));
        }
    }
}
