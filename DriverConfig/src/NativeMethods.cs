/*
 * Wraps SetWindowTheme from uxtheme.dll so callers get 0 instead of a DllNotFoundException when
 * the library is absent.
 */
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    internal static class NativeMethods
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowTheme")]
        private static extern int UxThemeSetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// Тема окна; там, где uxtheme.dll нет, окно остаётся в своей теме.
        /// </summary>
        public static int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList)
        {
            try
            {
                return UxThemeSetWindowTheme(hWnd, pszSubAppName, pszSubIdList);
            }
            catch (DllNotFoundException)
            {
                // 0 is also S_OK, so callers cannot tell a missing library from success.
                return 0;
            }
        }
    }
}
