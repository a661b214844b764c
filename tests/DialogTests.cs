/*
 * Checks dialog details that need no server. A caption label must still draw text in a box shorter
 * than a CJK line, and each form must reject the inputs it validates, showing the reason in an
 * error-coloured label and staying open.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TongueIME.Tests
{
    public class DialogTests
    {
        public DialogTests() { TestEnv.Reset(); }

        [Fact]
        public void A_caption_shows_even_where_its_box_is_shorter_than_a_line_of_the_cjk_font()
        {
            using (Label caption = AdminDialog.MakeLabel("账号", 9.5f, Color.White))
            using (Bitmap shot = new Bitmap(200, 18))
            {
                caption.BackColor = Color.Black;
                caption.SetBounds(0, 0, 200, 18);
                caption.DrawToBitmap(shot, new Rectangle(0, 0, 200, 18));
                bool inked = false;
                // Only the left 40 columns are scanned, where the short caption starts. With white
                // text on black, any pixel whose red value is above 128 counts as ink.
                for (int x = 0; x < 40; x++)
                    for (int y = 0; y < 18; y++)
                        inked |= shot.GetPixel(x, y).R > 128;
                Assert.True(inked);
            }
        }

        /// <summary>
        /// Fills the form's text boxes in tree order, skipping null entries, clicks the button and
        /// returns the one non-empty error label. Single throws if there is no such label or more
        /// than one.
        /// </summary>
        static string Submit(Form form, string button, params string[] texts)
        {
            form.Show();
            var boxes = TestEnv.All<TextBox>(form).ToList();
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] != null) boxes[i].Text = texts[i];
            TestEnv.ButtonOf(form, button).PerformClick();
            return TestEnv.All<Label>(form).Single(l => l.ForeColor == AdminTheme.Error && l.Text.Length > 0).Text;
        }

        [Fact]
        public void Dialogs_keep_refusing_the_mistakes_they_check_for()
        {
            using (LoginForm form = new LoginForm())
            {
                Assert.Contains("至少 2 个字符", Submit(form, "登录", "a", "secret1"));
                Assert.Equal("密码至少 6 位", Submit(form, "登录", "ab", "12345"));
                // Null leaves the confirmation box as it is, and a single space fills the server
                // box, which counts as blank.
                Assert.Equal("请填写授权服务器地址", Submit(form, "登录", "ab", "secret1", null, " "));
                Assert.Equal(DialogResult.None, form.DialogResult);
            }
            using (CreateAccountForm form = new CreateAccountForm())
            {
                Assert.Equal("有效天数要填 0 或正整数", Submit(form, "创建", "ab", "secret1", "-1"));
                Assert.Equal("设备数填 1-9", Submit(form, "创建", "ab", "secret1", "30", "12"));
            }
            using (PromptForm form = new PromptForm("重置密码", "", "新密码", true))
                Assert.Equal("不能为空", Submit(form, "确定", "   "));
            using (PasswordForm form = new PasswordForm(true))
                Assert.Equal("两次输入的密码不一致", Submit(form, "保存并进入", "admin1", "admin2"));
        }
    }
}
