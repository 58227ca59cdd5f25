/*
 * Starts the app on an STA thread, sets DPI and text rendering defaults before any window exists,
 * then runs MainForm's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace TellaLin;

static class Program
{
    [STAThread]
    static void Main()
    {
        // High DPI 모드 설정
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
