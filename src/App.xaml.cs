/*
 * Backs up the database on application exit, before the base exit handling runs.
 */
using System.Windows;

namespace Posmin
{
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            // アプリ終了時にデータベースをバックアップする
            Database.Backup();
            base.OnExit(e);
        }
    }
}
