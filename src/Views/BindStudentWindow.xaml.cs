/*
 * A modal dialog that looks up student candidates by an ID document number and lists them, then
 * binds the selected one through StudyService. On success it stores the student ID the server
 * returns and closes with DialogResult true. The search and bind buttons are disabled while their
 * calls run and restored in finally blocks. Pressing Enter in the input field runs the search.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 绑定学员弹窗：输入证件号 → 查询学员 → 选中 → 绑定到登录账号
    /// Window + DialogResult，成功后 BoundStudentId 有值
    /// </summary>
    public partial class BindStudentWindow : Window
    {
        /// <summary>绑定成功后的学员ID（调用方据此 RefreshStudent）</summary>
        public string BoundStudentId { get; private set; }

        public BindStudentWindow()
        {
            InitializeComponent();
        }

        private void IdCardInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the search handler directly, with the same validation and button
            // handling.
            if (e.Key == Key.Return) Search_Click(sender, e);
        }

        /// <summary>
        /// 查询学员
        /// </summary>
        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            // The input is trimmed first, so a blank or whitespace-only entry only shows a prompt.
            string idCard = IdCardInput.Text?.Trim();
            if (string.IsNullOrEmpty(idCard))
            {
                MessageBox.Show(this, "请输入证件号", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SearchBtn.IsEnabled = false;
            SearchBtn.Content = "查询中...";

            try
            {
                // Only ApiException is caught below; the list and the empty hint stay as they were
                // when that happens.
                List<StudentCandidate> list = await StudyService.GetStudentListByIDCardAsync(idCard);

                // Earlier results are cleared so each search shows only its own candidates.
                StudentList.Items.Clear();
                foreach (var item in list)
                {
                    StudentList.Items.Add(item);
                }
                // The list shows each candidate's Display property instead of its type name.
                StudentList.DisplayMemberPath = "Display";

                // The hint text and its visibility both depend on whether the result is empty.
                EmptyText.Text = list.Count == 0 ? "未查询到学员,请确认证件号是否正确" : "";
                EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // 默认选中第一条
                if (list.Count > 0)
                {
                    // Selecting the first row raises SelectionChanged, which enables the bind
                    // button without a click.
                    StudentList.SelectedIndex = 0;
                }
            }
            catch (ApiException ex)
            {
                MessageBox.Show(this, ex.Message, "查询失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                SearchBtn.IsEnabled = true;
                SearchBtn.Content = "查询";
            }
        }

        /// <summary>
        /// 选中项变化时切换"确认绑定"按钮
        /// </summary>
        private void StudentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The bind button is enabled only while a StudentCandidate is selected.
            BindBtn.IsEnabled = StudentList.SelectedItem is StudentCandidate;
        }

        /// <summary>
        /// 确认绑定
        /// </summary>
        private async void Bind_Click(object sender, RoutedEventArgs e)
        {
            // Bind_Click returns silently when nothing is selected.
            if (!(StudentList.SelectedItem is StudentCandidate selected)) return;

            BindBtn.IsEnabled = false;
            BindBtn.Content = "绑定中...";

            try
            {
                string newId = await StudyService.BindSchoolAsync(selected);

                // An empty or null ID counts as failure: the dialog stays open and BoundStudentId
                // is not set.
                if (string.IsNullOrEmpty(newId))
                {
                    MessageBox.Show(this, "绑定失败,请稍后重试", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 绑定后服务器下发的学员ID可能变化，调用方据此 RefreshStudent
                BoundStudentId = newId;

                MessageBox.Show(this,
                    $"绑定成功:{selected.Name}({selected.SchoolName})",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult closes the dialog; the finally block still runs after that.
                DialogResult = true;
            }
            catch (ApiException ex)
            {
                MessageBox.Show(this, ex.Message, "绑定失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The bind button is restored after success, an empty result or an ApiException.
                BindBtn.IsEnabled = true;
                BindBtn.Content = "确认绑定";
            }
        }
    }
}
