using System.Collections.Generic;

namespace Lanvodex
{
    /// <summary>
    /// Built-in list of well-known apps checked against the running process
    /// list, not user-configured. Keys are lower-cased PROCESS NAMES (not
    /// window titles) — window titles change with whatever document is open;
    /// a process name stays fixed for the life of the process.
    /// </summary>
    public static class KnownSoftwareCatalog
    {
        /// <summary>
        /// Keys are the process name without ".exe", in lower case, because KnownProcessDetector
        /// lower-cases names before the lookup. Names containing a space, such as "docker desktop",
        /// must keep that space exactly.
        /// </summary>
        public static readonly Dictionary<string, string> Catalog = new()
        {
            // Browsers
            { "chrome", "Google Chrome" },
            { "msedge", "Microsoft Edge" },
            { "firefox", "Mozilla Firefox" },
            { "brave", "Brave" },
            { "opera", "Opera" },

            // Office / editors
            { "winword", "Microsoft Word" },
            { "excel", "Microsoft Excel" },
            { "powerpnt", "Microsoft PowerPoint" },
            { "outlook", "Microsoft Outlook" },
            { "onenote", "Microsoft OneNote" },
            { "msteams", "Microsoft Teams" },

            // Dev tools
            { "code", "Visual Studio Code" },
            { "devenv", "Visual Studio" },
            { "pycharm64", "PyCharm" },
            { "idea64", "IntelliJ IDEA" },
            { "windowsterminal", "Windows Terminal" },
            { "cmd", "Command Prompt" },
            { "powershell", "PowerShell" },
            { "docker desktop", "Docker Desktop" },

            // Design / media
            { "photoshop", "Adobe Photoshop" },
            { "premiere pro", "Adobe Premiere Pro" },
            { "illustrator", "Adobe Illustrator" },
            { "obs64", "OBS Studio" },
            { "audacity", "Audacity" },
            { "blender", "Blender" },

            // Chat / collab
            { "discord", "Discord" },
            { "slack", "Slack" },
            { "zoom", "Zoom" },
            { "telegram", "Telegram" },
            { "whatsapp", "WhatsApp" },

            // System / file managers
            { "explorer", "File Explorer" },
            { "7zfm", "7-Zip" },
            { "winrar", "WinRAR" },
        };
    }
}
