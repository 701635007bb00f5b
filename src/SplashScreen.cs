using System;
using System.Windows.Forms;

namespace sp_net_client
{
    /// <summary>
    /// Splash screen: shows itself when made and closes itself after a short while.
    /// </summary>
    class SplashScreen : Form
    {
        public SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackgroundImage = Properties.Resources.QUAVAVAN_Podpis_Splash;
            ClientSize = BackgroundImage.Size;

            Timer timer = new Timer();
            timer.Interval = 3000;
            timer.Tick += (sender, args) => { timer.Stop(); Close(); };
            timer.Start();
            Show();
        }
    }
}
