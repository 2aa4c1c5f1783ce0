using System;

namespace BraleVo
{
    public static class Paths
    {
        /// <summary>
        /// The client folder the launcher runs from and updates. config.exe, the game and
        /// launcher_background.wmv sit there too.
        /// </summary>
        public static readonly string ClientRoot = AppDomain.CurrentDomain.BaseDirectory;
    }
}
