/*
 * Windows Installer custom action that opens two UDP firewall rules on install and removes them on
 * uninstall. Each rule is made by running netsh through cmd.exe in ExecCommand, one hidden process
 * per rule, waiting up to 10 seconds for each.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace SetFireWall
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class setFireWall : Installer
    {
        //インストール実行時に呼び出されるメソッドのオーバーライド
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // FireWallの設定の実行
            ExecCommand("cmd.exe", "/cnetsh advfirewall firewall add rule name=\"AS-CC100(UDP送信)\" dir=out protocol=udp remoteport=50128 action=allow");
            // The /c switch makes cmd run the rest of the string and then exit. This rule allows
            // inbound UDP on local port 50129; the previous one allows outbound UDP to remote port
            // 50128.
            ExecCommand("cmd.exe", "/cnetsh advfirewall firewall add rule name=\"AS-CC100(UDP受信)\" dir=in protocol=udp localport=50129 action=allow");
        }

        //アンインストール時呼び出されるメソッド
        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            // FireWallの設定(削除)
            ExecCommand("cmd.exe", "/cnetsh advfirewall firewall delete rule name=\"AS-CC100(UDP送信)\" dir=out protocol=udp remoteport=50128");
            // Delete matches on the same name, direction, protocol and port used when the rule was
            // added.
            ExecCommand("cmd.exe", "/cnetsh advfirewall firewall delete rule name=\"AS-CC100(UDP受信)\" dir=in protocol=udp localport=50129");
            // The base uninstall runs only after both rules are deleted.
            base.Uninstall(stateSaver);
        }

        //インストール成功後に呼び出されるメソッド
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }

        //インストールキャンセル時に呼び出されるメソッド
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// 外部プロセスを実行するメソッド
        /// <param name="cmd">実行するファイル名(パスも含められる) ※今回はcmd.exe（リダイレクトさせるために必要）</param>
        /// <param name="arg">ファイルに渡す引数</param>
        /// </summary>
        public void ExecCommand(string cmd, string arg)
        {
            //外部プロセス起動情報
            ProcessStartInfo gaibuprg = new ProcessStartInfo();

            //外部プロセスのファイル名と引数の情報をセットする
            gaibuprg.FileName = cmd;
            gaibuprg.Arguments = arg;

            //外部プロセスの起動情報 gaibuprg を使用して外部プロセスの作成
            Process process = new Process();
            process.StartInfo = gaibuprg;

            process.StartInfo.CreateNoWindow = true;                // コンソール・ウィンドウを開かない
            // UseShellExecute must be false for the output redirect on the next line to work.
            process.StartInfo.UseShellExecute = false;              // シェル機能を使用しない
            process.StartInfo.RedirectStandardOutput = true;        // 標準出力をリダイレクト

            //外部プロセスの起動
            process.Start();

            // The return value is ignored, so the method returns after 10 seconds even if netsh
            // has not finished.
            process.WaitForExit(10000);                             // 終了を最大10秒待機
        }
    }
}
