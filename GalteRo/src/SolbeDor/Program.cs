/*
 * Holds a machine-wide named mutex so only one copy runs, sets invariant culture for all threads,
 * and then runs the service under the service control manager or interactively as a console app.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using CALTADEX.Service.Logger;

namespace SolbeDor
{
    static class Program
    {
        static void Main(string[] args)
        {
            string appGuid = GetAppGuid();
            // Sets the default culture for threads created from here on, so formatting and parsing
            // don't follow the machine's locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            using Mutex mutex = new Mutex(false, $"Global\\{appGuid}");

            // A zero timeout makes this a non-blocking check, and false means another process owns
            // the mutex. The Global prefix spans all sessions, so a console copy and the service
            // exclude each other.
            if (!mutex.WaitOne(0, false))
            {
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("SolbeDor Instance already running");
                    Console.ReadKey();
                }

                return;
            }

            SolbeDor thisService = new SolbeDor();

            if (Environment.UserInteractive)
            {
                thisService.RunAsConsole(args);
            }
            else
            {
                ServiceBase.Run(thisService);
            }
        }

        private static string GetAppGuid()
        {
            try
            {
                //Get the GUID from the assembly
                Assembly curAssembly = typeof(Program).Assembly;
                // Indexing [0] throws when the assembly has no GuidAttribute, and the catch below
                // handles that.
                GuidAttribute att = (GuidAttribute)curAssembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
                return att.Value;
            }
            catch
            {
                //Fallback to the default GUID
                return Guid.Empty.ToString();
            }
        }
    }
}
