/*
 * Builds the real tray context through AppBootstrapper and reads its private notify icon and
 * status store by reflection. With them it checks the menu, the fault display and a prompt
 * shutdown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SOLVOTRA.ScannerAgent.Tray.Status;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class TrayApplicationContextTests
{
    /// <summary>
    /// Reads a private instance field by name; if the field is renamed, the null-forgiving access
    /// fails with an exception.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

    [Fact]
    public void TrayOffersTheMenuFollowsTheStatusAndExitsIntoAShutdownWithinFiveSeconds()
    {
        using var bootstrapper = new AppBootstrapper();
        using var context = bootstrapper.BuildApplicationContext();
        var notifyIcon = Field<NotifyIcon>(context, "_notifyIcon");
        var items = notifyIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToArray();

        Assert.Equal(
            new[] { "상태 보기", "문서 스캔 및 업로드", "스캐너 테스트", "파일 업로드", "업로드 테스트", "설정", "진단 파일 만들기", "보류 문서 재전송", "스캐너 상태 다시 확인", "서버 연결 상태 확인", "종료" },
            items.Select(item => item.Text));

        Field<AgentStatusStore>(context, "_statusStore").SetFault("t3 fault");

        Assert.Same(SystemIcons.Error, notifyIcon.Icon);
        Assert.Equal("오류: t3 fault", notifyIcon.Text);

        // The exit item is clicked before the message loop starts, so Application.Run returns only
        // because that click ended the context.
        items.Last().PerformClick();
        Application.Run(context);
        var stopwatch = Stopwatch.StartNew();
        bootstrapper.Dispose();

        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5), stopwatch.Elapsed.ToString());
        Assert.False(notifyIcon.Visible);
    }
}
