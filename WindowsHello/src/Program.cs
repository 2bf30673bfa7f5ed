/*
 * Runs a Windows Hello consent check and reports the outcome through the exit code: 2 when the
 * verifier is unavailable, 0 when verified, 1 otherwise. It starts the verification request
 * without awaiting it, then checks twice, at 1 s and 3 s, for a CredentialUIBroker process with a
 * main window, and brings that window to the front as a topmost window. Only after that does it
 * await the verification result.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

class Program
{
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    static async Task<int> Main()
    {
        var availability = await UserConsentVerifier.CheckAvailabilityAsync();
        if (availability != UserConsentVerifierAvailability.Available)
        {
            Console.WriteLine("Windows Hello není dostupné.");
            return 2;
        }

        // Not awaited here, so the prompt stays pending while the loop below looks for its window.
        var verificationTask = UserConsentVerifier.RequestVerificationAsync("TordeTra requires Windows Hello authorization.");

        // Čekáme až se broker UI zobrazí 2x (polling s intervalem)
        bool brokerFound = false;
        for (int i = 0; i < 2; i++)
        {
            await Task.Delay(i == 0 ? 1000 : 2000); // první pokus po 1 s, druhý po dalším 2 s (celkem 3 s)
            var brokers = System.Diagnostics.Process.GetProcessesByName("CredentialUIBroker");
            if (brokers.Length > 0)
            {
                // A zero handle means the first matching process has no main window yet, so the
                // loop goes on to the next attempt.
                var hWnd = brokers[0].MainWindowHandle;
                if (hWnd != IntPtr.Zero)
                {
                    Console.WriteLine($"Nalezeno okno Windows Hello při pokusu #{i + 1}");
                    ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    // The zero position and size are ignored because of SWP_NOSIZE and SWP_NOMOVE,
                    // so only the z-order changes.
                    SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                    brokerFound = true;
                    break;
                }
            }
        }

        if (!brokerFound)
        {
            // A missing window is only reported, and the verification is still awaited.
            Console.WriteLine("❌ Windows Hello proces nebyl nalezen ani po opakovaném pokusu.");
        }

        var result = await verificationTask;
        if (result == UserConsentVerificationResult.Verified)
        {
            Console.WriteLine("OK");
            return 0;
        }
        else
        {
            // Any result other than Verified, such as a canceled prompt, maps to exit code 1.
            Console.WriteLine("FAIL");
            return 1;
        }
    }
}
