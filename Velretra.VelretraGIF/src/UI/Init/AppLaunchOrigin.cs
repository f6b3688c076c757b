/*
 * Tags where an app launch came from, separating the app's own entry points from external
 * launchers.
 */
namespace Velretra.VelretraGIF.UI.Init {
    public enum AppLaunchOrigin {
        Taskbar, // ショートカットのタスクバーのアイコンや、右クリックのジャンプリストから
        ShortcutKey, // ショートカットキー
        TaskTray, // タスクトレイからの起動、右クリックメニューから
        ReplayNotification, // インスタントリプレイ保存から
        Others, // このアプリからではないランチャから起動した場合
        Unkown, // 拾えなかったら
    }
}
