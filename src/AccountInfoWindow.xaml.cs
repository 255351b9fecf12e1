/*
 * Fills a read-only account summary from an auth session, replacing blank user fields with fixed
 * fallback texts and reducing license flags to allowed or restricted labels.
 */
using System.Windows;
using Bratetor.Services;

namespace Bratetor;

public partial class AccountInfoWindow : Window
{
    public AccountInfoWindow(AuthSession session)
    {
        InitializeComponent();
        var user = session.User;
        NameText.Text = string.IsNullOrWhiteSpace(user?.Name) ? "정보 없음" : user!.Name!;
        EmailText.Text = string.IsNullOrWhiteSpace(user?.Email) ? "로그인 이메일 정보 없음" : user!.Email!;
        CompanyText.Text = string.IsNullOrWhiteSpace(user?.CompanyName) ? "공지비서 전용 계정" : user!.CompanyName!;
        PlanText.Text = BuildPlanText(session);
        // Because == binds tighter than ??, an explicit CanCreateSchedule value wins; when it is
        // null, scheduling counts as allowed only if CanAutoSend is true.
        SchedulePermissionText.Text = session.License.CanCreateSchedule ?? session.License.CanAutoSend == true
            ? "사용 가능" : "제한됨";
        AutoSendPermissionText.Text = session.License.CanAutoSend == true ? "사용 가능" : "제한됨";
    }

    private static string BuildPlanText(AuthSession session)
    {
        // A status other than active overrides the plan, trial included.
        if (!session.License.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
        {
            return "사용 제한";
        }

        return session.License.Plan.Equals("trial", StringComparison.OrdinalIgnoreCase)
            ? "7일 무료 체험"
            : "회원 · 활성";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
