using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace FileRelay.Client.Services
{
    /// <summary>
    /// Holds the FileRelay icon shown by the application windows.
    /// </summary>
    internal static class AppIcon
    {
        private static Icon _cached;

        /// <summary>
        /// Returns the icon associated with the executable, cached after the first call.
        /// </summary>
        public static Icon Load()
        {
            // A failed extraction leaves the cache null, so the next call tries again.
            if (_cached != null)
            {
                return _cached;
            }

            try
            {
                // The icon comes from the running assembly's file, so it matches the executable.
                _cached = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                // If nothing can be extracted, the caller can still set its own icon.
            }

            return _cached;
        }
    }
}
