/*
 * Stand-in for the few WPF types that the BSL_Tools library uses, since WPF does not exist on
 * Linux. Only the members the library calls are here: a message box prints its caption and text
 * to the console and returns, Application.Shutdown ends the process with its code, and
 * Dispatcher.Invoke runs the delegate on the calling thread. Nothing else of WPF.
 */
using System;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
    }

    public static class Colors
    {
        public static Color Black { get { return new Color(); } }
        public static Color Blue { get { return new Color { B = 0xFF }; } }
        public static Color Red { get { return new Color { R = 0xFF }; } }
        public static Color DarkSlateGray { get { return new Color { R = 0x2F, G = 0x4F, B = 0x4F }; } }
    }

    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; private set; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void Invoke(Action action)
        {
            action();
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Hand, Asterisk }

    public static class MessageBox
    {
        public static void Show(string text)
        {
            Show(null, text, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        public static void Show(Window owner, string text, string caption)
        {
            Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Show(null, text, caption, button, icon);
        }

        public static void Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine("[" + caption + "] " + text);
        }
    }

    public class Window
    {
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public Dispatcher Dispatcher { get; } = new Dispatcher();

        public Window MainWindow { get; } = new Window();

        public void Shutdown(int exitCode)
        {
            Environment.Exit(exitCode);
        }
    }
}
