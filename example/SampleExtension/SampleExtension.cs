using System;
using System.Collections.Generic;
using CyleNia.Extensions;

namespace CyleNia.SampleExtension
{
    /// <summary>
    /// A sample add-on.  It adds one item to the Tools menu, which tells the last ping time that
    /// the main program's connection measured.
    /// </summary>
    public class SampleExtension : IMainInit
    {
        private readonly IMainProgram _mainProgram;
        private TimeSpan? _lastPing;

        /// <summary>
        /// ExtensionHelper calls this when it loads the DLL.
        /// </summary>
        public static IList<object> GetExtensions(IMainProgram mainProgram)
        {
            return new List<object> { new SampleExtension(mainProgram) };
        }

        private SampleExtension(IMainProgram mainProgram)
        {
            _mainProgram = mainProgram;
        }

        public void MainInit()
        {
            _mainProgram.ConnectionMaster.PingManager.PingUpdate += latency => _lastPing = latency;
            _mainProgram.AddToToolsMenu("Last ping", () => Console.WriteLine(null == _lastPing
                ? "Last ping: none yet"
                : "Last ping: " + _lastPing.Value.TotalMilliseconds + " ms"));
        }
    }
}
