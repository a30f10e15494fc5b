/*
 * Console front end for the proxy. Main points configuration at the file named by the first
 * argument, builds and initializes the PLC proxy, then handles typed lines until input ends and
 * shuts the proxy down. Initialize and Shutdown results are printed once they complete. Any other
 * line is sent through the notification service to provider PLC, and its response is printed on
 * one line.
 */
namespace TALTALOR.PeripheralProxy
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.CimControlFramework.Notifications;
    using Cimetrix.Library;
    using Cimetrix.Value;
    using TALTALOR.Common.Equipment;

    #endregion

    /// <summary>
    /// The start: runs PLCProxy with the parameters file given (default Parameters.txt), then reads
    /// typed lines: Initialize, Shutdown, or a request "&lt;service&gt; Name=Value ..." posted to PLC.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Both drivers are given as "Type,Assembly" names and are built by reflection.
        /// </summary>
        public static PLCProxy CreatePLCProxy()
        {
            return new PLCProxy("PLC", new BaseLightTower(),
                "TALTALOR.Peripheral.SIEMENS.PLC.PLCDriver,TALTALOR.Peripheral.SIEMENS",
                "TALTALOR.Peripheral.SIEMENS.PLC.PLCDriverSim,TALTALOR.Peripheral.SIEMENS");
        }

        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Set before the proxy exists, because Initialize reads SimMode from
                // configuration.
                ConfigurationClientService.FilePath = args[0];
            }
            PLCProxy proxy = CreatePLCProxy();
            Print(proxy.Initialize());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces are ignored, but a tab stays part of a word.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "Initialize")
                {
                    Print(proxy.Initialize());
                }
                else if (words[0] == "Shutdown")
                {
                    Print(proxy.Shutdown());
                }
                else
                {
                    var parameters = new Dictionary<string, object>();
                    foreach (string word in words.Skip(1))
                    {
                        // The value is the text after the first '=' and the name the text before
                        // it; a word without '=' is both name and value, so "Db=300" gives name Db
                        // and value 300.
                        string value = word.Substring(word.IndexOf('=') + 1);
                        int number;
                        // Whole numbers become int and anything else stays a string:
                        // "DataType=132" gives int 132, and "datatype=float" gives "float". A
                        // later word with the same name replaces an earlier one.
                        parameters[word.Split('=')[0]] = new BiValue(int.TryParse(value, out number) ? number : value);
                    }
                    Response response = ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(new Request("PLC", words[0], parameters));
                    // Prints the response code, then the error code and the Name=Value pairs,
                    // dropping empty parts, so an accepted read with an empty error code prints
                    // "Accepted ReadSensor=23.2".
                    Console.WriteLine(response == null ? "no response" : string.Join(" ",
                        new[] { response.Code.ToString(), response.ErrorCode }.Concat(response.Values.Select(v => v.Key + "=" + v.Value)).Where(w => w.Length > 0)));
                }
            }
            // Reached when ReadLine returns null at end of input, so piped input always ends with
            // a shutdown.
            Print(proxy.Shutdown());
        }

        private static void Print(ICommandProxy command)
        {
            // Blocks the main thread until the component thread has run the command.
            Console.WriteLine(command.WaitForCompletion());
        }
    }
}
