using System;
using System.Windows.Forms;
using System.IO;

namespace BraleVex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                // 1. Kích hoạt Exception catch mode tùy chỉnh và bai tắt xử lý mặc định
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                
                // 2. Gắn trình ghi log cho lỗi thread-UI (WinForms)
                Application.ThreadException += (s, args) => {
                    try { File.AppendAllText("error.log", DateTime.Now + " [UI]: " + args.Exception.ToString() + "\n\n"); } catch { }
                };

                // 3. Gắn trình ghi log cho lỗi thread-Background/Domain
                AppDomain.CurrentDomain.UnhandledException += (s, args) => {
                    try { File.AppendAllText("error.log", DateTime.Now + " [Domain]: " + args.ExceptionObject.ToString() + "\n\n"); } catch { }
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("Khởi động Launcher thất bại: " + ex.ToString(), "Lỗi Team 102 Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                try { File.WriteAllText("crash.log", ex.ToString()); } catch { }
            }
        }
    }
}
