using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>
    /// Starts one instance per user. A second start hands its command code to the running one
    /// (MainForm.RunCommand) and ends; the first start runs the code itself once it is ready.
    /// </summary>
    public static class Program
    {
        /// <summary>Broadcast to the running instance; WParam carries the command code.</summary>
        public static readonly int ShowMessage = Native.RegisterWindowMessage("ClipStock_Show_" + Environment.UserName);
        /// <summary>The per-user instance mutex, held until the program ends or restarts.</summary>
        static IntPtr mutex;

        [STAThread]
        static void Main(string[] args)
        {
            int cmd = CommandOf(args);
            mutex = Native.CreateMutex(IntPtr.Zero, true, "ClipStock_Instance_" + Environment.UserName);
            if (Marshal.GetLastWin32Error() == Native.ERROR_ALREADY_EXISTS)
            {
                Native.PostMessage((IntPtr)Native.HWND_BROADCAST, ShowMessage, (IntPtr)cmd, IntPtr.Zero);
                return;
            }
            // A staged update is applied before anything is built; the new exe starts with /updated.
            if (Updater.ApplyAndRestart(ReleaseMutex)) return;
            // Currency.All and the forms call Lang.T while they are built, so the language comes first.
            Lang.En = SettingsStore.Load().Language == "en";
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm main = new MainForm();
            main.BeginStartCommand(cmd);
            // The form stays hidden in the tray, so it may never load. Mono fires WinForms timers
            // only once the loop's main form has loaded, so the loop runs without one and ends
            // when the form closes.
            ApplicationContext context = new ApplicationContext();
            main.FormClosed += delegate { context.ExitThread(); };
            main.Show();
            Application.Run(context);
            ReleaseMutex();
        }

        /// <summary>"/updated" is 10 (started by Updater), a number is that code, none is 0.</summary>
        public static int CommandOf(string[] args)
        {
            if (args.Length == 0) return 0;
            if (args[0] == "/updated") return 10;
            int code;
            return int.TryParse(args[0], out code) ? code : 0;
        }

        /// <summary>Lets a restarted copy take over before this process has ended.</summary>
        public static void ReleaseMutex()
        {
            if (mutex == IntPtr.Zero) return;
            Native.ReleaseMutex(mutex);
            Native.CloseHandle(mutex);
            mutex = IntPtr.Zero;
        }
    }
}
