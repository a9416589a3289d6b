/*
 * Loops a background animation by setting animanteBg to the next of 96 numbered PNG resources
 * every 16 ms, stopping the timer when the main window closes.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DrariVex.Control
{
    class PicWarpper
    {
        private readonly DispatcherTimer timer;
        private int frame;
        public PicWarpper()
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (sender, e) =>
            {
                // Frame 7 loads bg_00007.png, since the number is zero-padded to five digits.
                MainWindow.WPF.animanteBg.Source = new BitmapImage(new Uri("pack://application:,,,/resources/animate/bg_" + frame.ToString("00000") + ".png"));
                frame = (frame + 1) % 96;
            };
            MainWindow.WPF.Closed += (sender, e) => timer.Stop();
            timer.Start();
        }
    }
}
