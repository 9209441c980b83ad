using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Просьба о внимании оператора: неактивное окно программы мигает на панели задач, пока его не
/// откроют.
/// </summary>
internal static class Attention
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    // FLASHW_ALL (caption and taskbar button) | FLASHW_TIMERNOFG (until the window comes to the front).
    private const uint FlashAllUntilForeground = 0x3 | 0xC;

    public static void Request()
    {
        // An active window already has the operator's eye.
        if (Application.Current?.MainWindow is not { IsActive: false } window) return;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = handle,
            Flags = FlashAllUntilForeground,
        };
        FlashWindowEx(ref info);
    }
}
