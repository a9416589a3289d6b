/*
 * Queues a news page load on the UI dispatcher without waiting for it.
 */
using System;
using System.Windows;

namespace DrariVex.Control
{
    class NewsSystem
    {
        public static void loadNews()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => MainWindow.WPF.LoadNewsPage(null)));
        }
    }
}
