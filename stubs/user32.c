/*
 * Stand-in for the Windows user library user32.dll, built by src/Miruka.csproj into libuser32.so
 * beside Miruka.exe, where Mono finds it for [DllImport("user32.dll")]. No Win32 window manager
 * runs here: MainForm.ActivateAndBringToFront has already called Form.Activate, so
 * SetForegroundWindow only reports success, and SetProcessDPIAware (Program.Main) does the same.
 */
int SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
    return 1;
}

int SetProcessDPIAware(void)
{
    return 1;
}
