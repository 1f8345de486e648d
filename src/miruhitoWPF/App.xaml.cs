/*
 * At startup, stores the absolute path of the first command-line argument in a static field, so
 * that other code can open that file later.
 */
using System.IO;
using System.Windows;

namespace WpfApplication1
{
    public partial class App : Application
    {
        /// <summary>
        /// 起動時に開くファイル（フルパス）．引数がなければ ""
        /// </summary>
        public static string InitialImageName = "";

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // コマンドラインの最初の引数（ダブルクリック，「プログラムから開く」，exe へのドロップも同じ）
            if (e.Args.Length > 0)
            {
                // Path.GetFullPath resolves a relative argument against the current directory.
                InitialImageName = Path.GetFullPath(e.Args[0]);
            }
        }
    }
}
