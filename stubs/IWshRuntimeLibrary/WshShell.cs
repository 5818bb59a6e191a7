// Stand-in for Windows Script Host's WshShell COM class (WScript.Shell,
// CLSID 72C24DD5-D70A-438B-8A42-98424B88AFB8), which exists only on Windows: CreateShortcut gives
// an IWshShortcut whose Save() writes a small shortcut file at the given path naming its target.
// Compiled into the plug-in, since the IWshShortcut interop interface lives there.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string _pathLink;

        public WshShortcut(string pathLink)
        {
            _pathLink = pathLink;
        }

        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(_pathLink, "[InternetShortcut]\r\nURL=file:///" + TargetPath.Replace('\\', '/').TrimStart('/') + "\r\n");
        }
    }
}
