/*
 * Hosts the server either as a Windows service or as a console application. Main picks the mode.
 * Both paths read the configuration, set the database path and reset the cache before publishing a
 * Server, and both close DbPool and unpublish on exit. In console mode, a named mutex per port
 * allows only one running instance. A named semaphore per port makes that instance wait until
 * Enter is pressed in its console or a process started with /STOP releases it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zentarix.Common;

namespace Zentarix.LogicalTable
{
    public class Program : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// The port number is appended to both names, so instances on different ports do not
        /// collide.
        /// </summary>
        private const string baseMutexName = @"Global\{131ba026-cd2f-4eb3-acd2-7b0d4737e945}";
        private const string baseEndMutexName = @"Global\{131ba026-cd2f-4eb3-acd2-7b0d4737e945}X";

        /// <summary>
        /// Stored in a static field, so the mutex stays reachable for the life of the process.
        /// </summary>
        private static Mutex mutexFirst;
        /// <summary>
        /// Created with initial count 0 and maximum 1, so one Release ends the wait in StartApp.
        /// </summary>
        private static Semaphore waitForEndSignal;

        private Server publisher { get; set; }

        /// <summary>
        /// Errors are logged to the event log and not rethrown, so OnStart returns normally even
        /// when publishing fails.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                InitializeSystem();

                publisher = new Server();
                publisher.Publish();
            }
            catch (Exception ex)
            {
                WriteIntoEventLog("OnStart::Exception: " + ex.ToString());
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                // DbPool is closed before the server is unpublished.
                DbPool.Close();
                publisher.Unpublish();
            }
            catch (Exception ex)
            {
                WriteIntoEventLog("OnShutdown::Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Stopping and system shutdown share the same cleanup.
        /// </summary>
        protected override void OnStop()
        {
            OnShutdown();
        }

        #region Main

        public static void Main(string[] cmdline)
        {
            WriteIntoEventLog("Zentarix Server started.");
            try
            {
                // With no interactive user, the server runs under the service control manager.
                // Otherwise it runs as a console application. Mono reports no interactive user
                // even in a console, so there it runs as a service only under mono-service.
                if (System.Environment.UserInteractive == false && (Type.GetType("Mono.Runtime") == null
                    || Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe")))
                {
                    System.ServiceProcess.ServiceBase[] servicesToRun;
                    servicesToRun = new System.ServiceProcess.ServiceBase[] { new Program() };
                    System.ServiceProcess.ServiceBase.Run(servicesToRun);
                }
                else
                {
                    StartApp(cmdline);
                }
            }
            catch (Exception ex)
            {
                WriteIntoEventLog("Main::Exception: " + ex.ToString());
            }
            finally
            {
                WriteIntoEventLog("Zentarix Server stopped.");
            }
        }

        public static void StartApp(string[] cmdline)
        {
            InitializeSystem();

            // The port is read first because it scopes both the mutex and the semaphore names.
            int portToBePublished = ConfigManager<ServerConfig>.Config.ServerSettings.ServerPort;
            // /STOP is only recognized as the first argument, in any letter case. It signals the
            // instance on this port and returns without publishing.
            if (cmdline.Length > 0 && cmdline[0].ToUpperInvariant() == "/STOP")
            {
                StopFirstInstance(portToBePublished);
                return;
            }
            // A second instance on the same port returns silently.
            if (!IsFirstInstance(portToBePublished))
            {
                return;
            }

            Server publisher = new Server();
            // Named with the port so that a later /STOP process opens this same semaphore.
            waitForEndSignal = new Semaphore(0, 1, baseEndMutexName + portToBePublished);
            try
            {
                publisher.Publish();

                // A background thread, so a pending ReadLine does not keep the process alive once
                // /STOP releases the semaphore.
                Thread banner = new Thread(ShowBannerAndWait) { IsBackground = true };
                banner.Start();

                Thread.Sleep(100);
                // Blocks until the banner thread or a /STOP process releases the semaphore.
                waitForEndSignal.WaitOne();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // This cleanup also runs when Publish throws.
                DbPool.Close();
                publisher.Unpublish();
            }
            Console.WriteLine("Server stopped");
        }
        
        #endregion

        #region Private methods

        private static void ShowBannerAndWait()
        {
            Console.WriteLine("Server is running...");
            Console.ReadLine();
            Console.WriteLine("Closing...");
            waitForEndSignal.Release();
        }

        /// <summary>
        /// If createdNew is false, a running instance already made the semaphore, so releasing it
        /// ends that instance. If this call created it, no instance is waiting on it and the handle
        /// is just closed.
        /// </summary>
        private static void StopFirstInstance(int port)
        {
            bool createdNew = false;
            try
            {
                waitForEndSignal = new Semaphore(0, 1, baseEndMutexName + port, out createdNew);
            }
            catch (AbandonedMutexException)//mutex was not properly closed but still works
            {
                if (mutexFirst == null)
                {
                    mutexFirst = new Mutex(false, baseMutexName + port, out createdNew);
                }
            }

            if (!createdNew && waitForEndSignal != null)
            {
                waitForEndSignal.Release();
            }

            if (createdNew && waitForEndSignal != null)
            {
                waitForEndSignal.Close();
            }
        }

        /// <summary>
        /// Tries to create and own the per-port mutex. createdNew is false when another process
        /// already holds that name.
        /// </summary>
        private static bool IsFirstInstance(int port)
        {
            bool createdNew = false;
            try
            {
                mutexFirst = new Mutex(true, baseMutexName + port, out createdNew);
            }
            catch (AbandonedMutexException)//mutex was not properly closed but still works
            {
                if (mutexFirst == null)
                {
                    mutexFirst = new Mutex(true, baseMutexName + port, out createdNew);
                }
            }

            if (!createdNew)
            {
                return false;
            }

            GC.KeepAlive(mutexFirst);
            return true;
        }

        /// <summary>
        /// The configuration is read before its database path and cache settings are applied.
        /// </summary>
        private static void InitializeSystem()
        {
            ConfigManager<ServerConfig>.ReadConfig();
            Database.DatabasePath = ConfigManager<ServerConfig>.Config.ServerSettings.DatabasePath;
            Zentarix.FileSystem.Cache.CacheManager.GetInstance().ResetConfig();
        }

        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.ServiceName = "ZentarixServer";
        }

        /// <summary>
        /// Empty messages are skipped, and a failure to write the event log is sent to Trace
        /// instead of reaching the caller.
        /// </summary>
        private static void WriteIntoEventLog(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                // Write to the Application event log.
                EventLog.WriteEntry("Zentarix Server", message);
            }
            catch (Exception ex)
            {
                // ignore exceptions on writing into event log
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        #endregion
    }
}
