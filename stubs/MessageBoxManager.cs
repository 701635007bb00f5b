// Stand-in for MessageBoxManager (outside code that no package registry serves): after Register(),
// the "OK" and "Cancel" buttons of a MessageBox read as OK and Cancel are set.
namespace System.Windows.Forms
{
    public class MessageBoxManager
    {
        public static string OK = "OK";
        public static string Cancel = "Cancel";
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            Application.Idle += (sender, args) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    foreach (Control control in form.Controls)
                    {
                        if (control is Button && control.Text == "OK") control.Text = OK;
                        else if (control is Button && control.Text == "Cancel") control.Text = Cancel;
                    }
                }
            };
        }
    }
}
