using System.Linq;
using System.Windows.Forms;

namespace BIMTools.Lib
{
    /// <summary>
    /// Shows text in a message box that closes by itself after timeout milliseconds. The timer
    /// ticks inside the box's own message loop and closes the forms that opened with it.
    /// </summary>
    public class AutoClosingMessageBox
    {
        public AutoClosingMessageBox(string text, string caption, int timeout)
        {
            var openBefore = Application.OpenForms.Cast<Form>().ToList();
            using (var timer = new Timer { Interval = timeout })
            {
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    foreach (var form in Application.OpenForms.Cast<Form>().Except(openBefore).ToList()) form.Close();
                };
                timer.Start();
                MessageBox.Show(text, caption);
            }
        }
    }
}
