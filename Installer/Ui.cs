/*
 * Reports installer messages and confirmations as topmost Win32 message boxes, or as console
 * output in silent mode. The silent flag is fixed at construction and decides every path: Confirm
 * answers yes without asking, and Show prints only the text, dropping the title and icon.
 */
using System.Runtime.InteropServices;

namespace PiperAgent.Installer;

/// In interattivo: popup modali (MessageBox). In --silent: stdout + nessun prompt.
/// Non serve WinForms per un pugno di finestre di dialogo.
public sealed class Ui
{
    const uint MB_OKCANCEL       = 0x00000001;
    const uint MB_ICONERROR      = 0x00000010;
    const uint MB_ICONQUESTION   = 0x00000020;
    const uint MB_ICONINFORMATION= 0x00000040;
    const uint MB_ICONWARNING    = 0x00000030;
    const uint MB_SETFOREGROUND  = 0x00010000;
    const uint MB_TOPMOST        = 0x00040000;
    const int  IDOK              = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll")] static extern bool FreeConsole();

    public Ui(bool silent) { Silent = silent; }
    public bool Silent { get; }

    /// <summary>
    /// The console is detached only in interactive mode, because silent mode still writes its
    /// messages to stdout.
    /// </summary>
    public void HideConsole() { if (!Silent) FreeConsole(); }

    public bool Confirm(string text, string title = "PiperAgent")
    {
        if (Silent) return true;
        // Any answer other than OK returns false, including Cancel or closing the box, and so does
        // a failed call, because MessageBox then returns 0.
        return MessageBox(IntPtr.Zero, text, title, MB_OKCANCEL | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST) == IDOK;
    }

    public void Info(string text, string title = "PiperAgent") => Show(text, title, MB_ICONINFORMATION);
    public void Warning(string text, string title = "PiperAgent") => Show(text, title, MB_ICONWARNING);
    public void Error(string text, string title = "PiperAgent") => Show(text, title, MB_ICONERROR);

    void Show(string text, string title, uint icon)
    {
        if (Silent) { Console.WriteLine(text); return; }
        MessageBox(IntPtr.Zero, text, title, icon | MB_SETFOREGROUND | MB_TOPMOST);
    }
}
