/*
 * Declares the callback signatures for progress, disconnect and popup handling, and the kinds of
 * message box. None of them carries logic.
 */
namespace Intel.Cysafen.Dppa.Client {
    using System.Windows;

    public delegate void ProgressChangedEventHandler();
    internal delegate void DisconnectHandler();

    public enum MessageBoxType {
        None,
        Simple,
        Path,
        FanSpeed,
        YesNo
    }

    public delegate MessageBoxResult ShowPopupDelegate(string message, string caption, MessageBoxImage mbImage, MessageBoxButton mbButton, bool block);
}
