/*
 * Runs a console host that opens one server connection, lets the loaded extensions add Tools menu
 * items, prints the server's alert types and a few exchange names, then clicks each menu item. The
 * Program object is handed to the extensions as their IMainProgram, so ConnectionMaster must be
 * set before they are loaded, and their menu items exist only after MainInit has run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using CyleNia.Extensions;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;

namespace CyleNia.Example
{
    /// <summary>
    /// The host's part:  a main program that connects to the server, loads the extensions beside
    /// it, and shows what the server says.
    /// Usage:  Example.exe HOST PORT [SECONDS]   (with no SECONDS it runs until stopped)
    /// </summary>
    public class Program : IMainProgram
    {
        /// <summary>
        /// Items are only collected here and never shown in a form; Main lists them and clicks each
        /// one.
        /// </summary>
        private readonly List<ToolStripMenuItem> _toolsMenu = new List<ToolStripMenuItem>();

        public ConnectionMaster ConnectionMaster { get; private set; }

        public ToolStripMenuItem AddToToolsMenu(string name, Action callback)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(name);
            item.Click += (sender, e) => callback();
            _toolsMenu.Add(item);
            return item;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe HOST PORT [SECONDS]");
                return;
            }
            Program program = new Program();
            // The ConnectionMaster constructor waits until its connection life cycle leaves the
            // None status; a port that is not a number throws here, before any connection is
            // tried.
            program.ConnectionMaster = new ConnectionMaster(new TcpConnectionFactory(args[0], int.Parse(args[1])));
            // Subscribed only after the constructor has returned, so status messages raised while
            // it waited are not printed.
            program.ConnectionMaster.ConnectionBase.ConnectionStatusUpdate += (source, status) =>
                Console.WriteLine((status.isServerDisconnect ? "Disconnected: " : "Status: ") + status.message);
            program.ConnectionMaster.PingManager.PingUpdate += latency =>
                Console.WriteLine("Ping latency: " + latency.TotalMilliseconds + " ms");

            ExtensionHelper extensionHelper = new ExtensionHelper(program);
            foreach (IMainInit extension in extensionHelper.GetExtensions<IMainInit>())
            {
                extension.MainInit();
            }

            GeneralInfo generalInfo = new GeneralInfo();
            generalInfo.Received += info =>
            {
                foreach (string code in info.GetAlertsInOrder())
                {
                    Console.WriteLine("Alert " + code + ": " + info.GetAlertName(code) + " (" + info.GetAlertColor(code) + ")");
                }
                foreach (string code in new[] { "NYSE", "NASDAQ", "AMEX" })
                {
                    Console.WriteLine("Exchange " + code + ": " + info.GetExchangeName(code));
                }
            };
            generalInfo.RequestNow(program.ConnectionMaster.SendManager);

            Thread.Sleep(1500);
            Console.WriteLine("Tools menu:");
            foreach (ToolStripMenuItem item in program._toolsMenu)
            {
                Console.WriteLine("  " + item.Text);
                // PerformClick raises Click, which runs the callback that was passed to
                // AddToToolsMenu.
                item.PerformClick();
            }
            // With a third argument of 5 this waits 5000 ms; without one it sleeps forever
            // (Timeout.Infinite), so Dispose is reached only when SECONDS is given.
            Thread.Sleep(args.Length > 2 ? int.Parse(args[2]) * 1000 : Timeout.Infinite);
            program.ConnectionMaster.Dispose();
        }
    }
}
