/*
 * Loads plug-in assemblies once, during construction, and keeps the objects they hand back. It
 * scans the entry assembly's directory for files matching the filter, plus one fixed relative
 * path, and loads each file. On every type it looks for the named method, calls it with the host
 * program, and adds the returned objects to one shared list. Every exception at directory, file,
 * type or call level is recorded in UnexpectedFailures instead of thrown, so construction always
 * finishes. Callers then read Extensions or filter it by type with GetExtensions<T>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.Extensions
{
    public interface IMainProgram
    {
        ToolStripMenuItem AddToToolsMenu(string name, Action callback);
        ConnectionMaster ConnectionMaster { get; }
    }

    public interface IMainInit
    {
        void MainInit();
    }

    public class ExtensionHelper
    {
        string _fileFilter = "*Extension.DLL";
        string _extensionMethodName = "GetExtensions";

        public string FileFilter {
            get { return _fileFilter; }
            set { _fileFilter = value; }
        }
        public string ExtensionMethodName {
            get { return _extensionMethodName; }
            set { _extensionMethodName = value; }
        }

        List<object> _extensions = new List<object>();

        public IList<object> Extensions { get { return _extensions; } }
        /// <summary>
        /// Uses `as`, hence the class constraint, and keeps load order. An object that implements
        /// several interfaces appears in the result for each of them.
        /// </summary>
        public IList<T> GetExtensions<T>() where T : class
        {
            IList<T> result = new List<T>();
            foreach (object o in _extensions)
            {
                T t = o as T;
                if (t != null) result.Add(t);
            }
            return result;
        }
        
        /// <summary>
        /// Every exception caught while loading, in order, so the host can tell which extensions
        /// failed and why.
        /// </summary>
        List<Exception> _unexpectedFailures = new List<Exception>();

        public IList<Exception> UnexpectedFailures { get { return _unexpectedFailures; } }

        /// <summary>
        /// One single-element argument array is reused for every extension call, so every call
        /// receives the same host instance.
        /// </summary>
        readonly object[] _args;

        public ExtensionHelper(IMainProgram mainProgram)
        {
            _args = new object[1];
            HelperStartup(mainProgram);
        }

        /// <summary>
        /// The filter and method name are stored before HelperStartup, because loading runs only
        /// here. Setting FileFilter or ExtensionMethodName later does not reload anything.
        /// </summary>
        public ExtensionHelper(IMainProgram mainProgram, string fileFilter, string extensionMethodName)
        {
            _args = new object[1];
            _fileFilter = fileFilter;
            _extensionMethodName = extensionMethodName;
            HelperStartup(mainProgram);
        }

        void HelperStartup(IMainProgram mainProgram)
        {
            // This must be set before any loading, since LoadFromFile passes _args to each invoked
            // method.
            _args[0] = mainProgram;
            string directoryName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            LoadFromDirectory(directoryName);

            // This path is resolved against the entry assembly's directory, not the current working
            // directory; if the file is absent the failure is only recorded.
            LoadFromFile(Path.GetFullPath(Path.Combine(directoryName, @"..\..\..\TIProDevExtension\bin\Debug\TIProDevExtension.dll")));
        }

        void LoadFromDirectory(string directoryName)
        {
            try
            {
                // If the directory listing itself fails, the failure is recorded and no file from
                // the directory is loaded. Each file's own failures are caught inside
                // LoadFromFile, so one bad file does not stop the rest.
                string[] files = Directory.GetFiles(directoryName, _fileFilter);
                foreach (string f in files) LoadFromFile(f);
            }
            catch (Exception e)
            {
                _unexpectedFailures.Add(e);
            }
        }

        void LoadFromFile(string extensionFileName)
        {
            try
            {
                Assembly a = Assembly.LoadFile(extensionFileName);
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // The types that did load are still searched; the others are null.
                    _unexpectedFailures.Add(e);
                    types = e.Types;
                }
                foreach (Type t in types)
                {
                    // GetMethod matches only a public method with this name that takes one
                    // IMainProgram, so overloads with other parameters are passed over.
                    MethodInfo mi = null == t ? null : t.GetMethod(_extensionMethodName, new Type[] { typeof(IMainProgram) });
                    if (mi != null)
                    {
                        try
                        {
                            // The null target means only a static method can succeed. An instance
                            // method throws here, and that exception is recorded.
                            object result = mi.Invoke(null, _args);
                            // Only a result that implements IList<object> adds objects. A
                            // List<object> qualifies, but a list of a narrower element type does
                            // not, and such a result ends up as a recorded failure.
                            _extensions.AddRange(result as IList<object>);
                        }
                        catch (Exception e)
                        {
                            _unexpectedFailures.Add(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _unexpectedFailures.Add(e);
            }
        }
    }
}
