/*
 * The setup's window. For an install it offers the desktop shortcut and installs the launcher
 * package that lies beside this program, showing the installer's progress; for an uninstall it
 * offers to delete the user data as well. Errors are shown with their message.
 */
using System.IO;
using System.Windows;
using PritaZo.Shared;
using PritaZo.Update;

namespace PritaZo.Setup;

public partial class SetupWindow
{
    public const string PackageFileName = "PritaZo.Package.zip";
    private readonly InstallLayout _layout;
    private readonly bool _uninstall;
    private readonly string _self;
    private readonly WindowDrag _drag;
    private bool _done;

    public SetupWindow(InstallLayout layout, bool uninstall, string self)
    {
        InitializeComponent();
        _drag = new WindowDrag(this, TitleBar);
        (_layout, _uninstall, _self) = (layout, uninstall, self);
        var installed = LauncherInstaller.IsInstalled(layout);
        TitleText.Text = uninstall ? "시그널 런처 제거" : installed ? "시그널 런처 다시 설치" : "시그널 런처 설치";
        StatusText.Text = uninstall ? "시그널 런처를 이 PC에서 제거합니다." : installed ? "설치된 런처를 새 파일로 바꿉니다." : "시그널 런처를 설치합니다.";
        OptionBox.Content = uninstall ? "설정과 기록도 함께 삭제" : "바탕 화면 바로가기 만들기";
        OptionBox.IsChecked = !uninstall;
        ActionButton.Content = uninstall ? "제거" : installed ? "다시 설치" : "설치";
    }

    public static Stream OpenPackage(string self)
    {
        var path = Path.Combine(Path.GetDirectoryName(self)!, PackageFileName);
        return File.Exists(path) ? File.OpenRead(path) : throw new FileNotFoundException($"설치 파일 {PackageFileName}을(를) 설치 프로그램과 같은 폴더에서 찾지 못했습니다.", path);
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_done)
        {
            Close();
            return;
        }
        ActionButton.IsEnabled = false;
        OptionBox.IsEnabled = false;
        var option = OptionBox.IsChecked == true;
        try
        {
            if (_uninstall)
            {
                StatusText.Text = "제거하고 있습니다.";
                await Task.Run(() => LauncherInstaller.Uninstall(_layout, option));
                StatusText.Text = "제거가 완료되었습니다.";
                Progress.Value = 100;
            }
            else
            {
                var progress = new ThrottledProgress<InstallProgress>(value =>
                {
                    StatusText.Text = value.Message;
                    Progress.Value = value.Percent;
                });
                try
                {
                    var version = await LauncherInstaller.InstallAsync(_layout, OpenPackage(_self), _self, option, progress);
                    TitleText.Text = $"시그널 런처 {version} 설치 완료";
                }
                finally
                {
                    progress.Stop();
                }
            }
            _done = true;
            ActionButton.Content = "닫기";
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "시그널 런처", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "완료하지 못했습니다.";
            OptionBox.IsEnabled = true;
        }
        finally
        {
            ActionButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
