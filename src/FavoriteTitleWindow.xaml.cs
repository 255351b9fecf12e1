using Bratetor.Services;
using System;
using System.Windows;

namespace Bratetor
{
    /// <summary>
    /// 상용이미지/상용문구 추가 시 제목을 입력받는 창.
    /// </summary>
    public partial class FavoriteTitleWindow : Window
    {
        /// <summary>사용자가 입력한 제목(앞뒤 공백 제거). 확인 버튼이 비활성화되므로 유효성은 보장된다.</summary>
        public string EnteredTitle => TitleBox.Text.Trim();

        public FavoriteTitleWindow(string caption, string prompt, string initialTitle = "")
        {
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(caption) ? "상용구" : caption;
            HeadingText.Text = Title;
            PromptText.Text = prompt;
            TitleBox.Text = initialTitle;
            Loaded += (_, _) =>
            {
                TitleBox.Focus();
                TitleBox.SelectAll();
            };
            UpdateState();
        }

        /// <summary>대상 창을 소유자로 두고 제목을 묻는다. 확인을 누르면 정리된 제목을, 취소하면 null을 돌려준다.</summary>
        public static string? Ask(Window owner, string caption, string prompt, string initialTitle = "")
        {
            var window = new FavoriteTitleWindow(caption, prompt, initialTitle)
            {
                Owner = owner,
            };
            bool? accepted = window.ShowDialog();
            // Null means the user cancelled. The title is trimmed and was valid when Confirm was
            // pressed.
            return accepted == true ? window.EnteredTitle : null;
        }

        private void TitleBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>제목 유효성에 따라 확인 버튼 활성화와 오류 안내를 갱신한다.</summary>
        private void UpdateState()
        {
            string? reason = FavoriteStore.ValidateTitle(TitleBox.Text);
            // An empty box disables Confirm without showing an error, so the dialog does not open
            // with a red message.
            bool showError = TitleBox.Text.Length > 0 && reason != null;
            ValidationText.Text = showError ? (reason ?? "") : "";
            ValidationText.Visibility = showError ? Visibility.Visible : Visibility.Hidden;
            ConfirmButton.IsEnabled = reason == null;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the check because IsDefault lets Enter trigger the click, and it must
            // not close the dialog with an invalid title.
            if (FavoriteStore.ValidateTitle(TitleBox.Text) != null)
            {
                return;
            }

            DialogResult = true;
        }
    }
}
