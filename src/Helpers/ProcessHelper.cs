/*
 * Hands a URL or path to the operating system shell, which launches its default associated
 * handler.
 */
using System.Diagnostics;

namespace Braritro.Shared.Helpers
{
    public static class ProcessHelper
    {
        public static void OpenBrowser(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
