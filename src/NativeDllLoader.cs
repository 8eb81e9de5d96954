/*
 * Loads the native QR encoder and its threading dependency from a libqr folder beside the
 * assembly, so that later DllImport calls by the bare file name find modules that are already
 * loaded. A lock and a flag make the loading run once. A missing file or failed load throws before
 * the flag is set, so the next call tries again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace eRxQRCodeGenerator
{
    internal static class NativeDllLoader
    {
        private static readonly object _lock = new object();
        private static bool _initialized = false;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;
                
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
                string dllDirectory = Path.Combine(currentDir, "libqr");

                // 依存DLLから順にロードを明示的に試行する
                LoadOrThrow(Path.Combine(dllDirectory, "libwinpthread-1.dll"));
                LoadOrThrow(Path.Combine(dllDirectory, "libqrencode-3.dll"));

                _initialized = true;
            }
        }

        private static void LoadOrThrow(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(path);

            // The handle is neither stored nor freed, so each library stays loaded for the life of
            // the process.
            var handle = LoadLibrary(path);
            if (handle == IntPtr.Zero)
                throw new DllNotFoundException(path);
        }
    }
}
