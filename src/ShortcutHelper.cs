/*
 * Creates a Windows shell shortcut on the current user's desktop that points at a given executable
 * with a chosen working directory. The public method fixes the shortcut's file name and
 * description and hands off to a private helper, which instantiates the shell link COM object,
 * sets its properties through IShellLinkW and writes it to disk through IPersistFile.
 */
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace CYLAVAN.Launcher;

internal static class ShortcutHelper
{
    public static void CreateDesktopShortcut(string targetExe, string workingDir)
    {
        // The file name is fixed, so every call targets the same desktop shortcut path.
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CYLAVAN MU.lnk");
        CreateShortcut(lnk, targetExe, workingDir, "CYLAVAN MU Online");
    }

    private static void CreateShortcut(string lnkPath, string target, string workDir, string description)
    {
        // The cast queries the COM object for IShellLinkW; the later cast to IPersistFile queries
        // the same object for its file-saving interface.
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(target);
        link.SetWorkingDirectory(workDir);
        link.SetDescription(description);
        ((IPersistFile)link).Save(lnkPath, true);
    }
}

/// <summary>
/// Because the interface derives from IUnknown only, calls bind by declaration order, so these
/// methods must stay in the shell's slot order even though only three setters are used.
/// </summary>
[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellLinkW
{
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
    void GetIDList(out IntPtr ppidl);
    void SetIDList(IntPtr pidl);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out short pwHotkey);
    void SetHotkey(short wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
    void Resolve(IntPtr hwnd, uint fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}

/// <summary>
/// The shell's link class; creating it gives the object behind IShellLinkW and IPersistFile.
/// </summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
