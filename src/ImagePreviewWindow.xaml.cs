/*
 * Shows one image file at its decoded size, together with its name and full path, and can open the
 * containing folder in Explorer with the file selected. The path is fixed at construction. If the
 * image cannot be decoded, a warning appears and the window closes itself as soon as it loads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Bratetor
{
    /// <summary>
    /// 상용이미지 미리보기 창. 파일명, 확대된 이미지, 원본 경로, 폴더 열기를 보여 준다.
    /// </summary>
    public partial class ImagePreviewWindow : Window
    {
        private readonly string _imagePath;

        public ImagePreviewWindow(string imagePath)
        {
            InitializeComponent();
            _imagePath = imagePath;
            FileNameText.Text = Path.GetFileName(imagePath);
            PathText.Text = imagePath;
            PathText.ToolTip = imagePath;

            try
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad decodes the whole file now, so the window holds no file handle
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
            }
            catch
            {
                NoticeDialog.Show(
                    this,
                    "이미지를 열 수 없습니다. 파일이 손상되었거나 지원하지 않는 형식일 수 있습니다.",
                    "이미지 미리보기",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Closing is deferred until Loaded, so ShowDialog returns right after the window
                // appears.
                Loaded += (_, _) => Close();
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The file may have been moved or deleted since the window opened.
            if (!File.Exists(_imagePath))
            {
                NoticeDialog.Show(this, "원본 이미지 파일을 찾을 수 없습니다.", "폴더 열기");
                return;
            }

            // The /select, argument with the quoted path makes Explorer open the folder and
            // highlight the file.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _imagePath + "\"")
            {
                UseShellExecute = true,
            });
        }
    }
}
