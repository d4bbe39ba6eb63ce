using System.Runtime.InteropServices;
using System.Text;

namespace Seldavan
{
    internal static class BrowserStorage
    {
        public static void Flush()
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            SeldavanStorageFlush();
#endif
        }

        public static void DownloadLog(string body, string name)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            SeldavanDownloadText(bytes, bytes.Length, name);
#endif
        }

#if UNITY_WEBGL && !UNITY_EDITOR
        [DllImport("__Internal")]
        private static extern void SeldavanDownloadText(byte[] bytes, int length, string name);
        [DllImport("__Internal")]
        private static extern void SeldavanStorageFlush();
#endif
    }
}
