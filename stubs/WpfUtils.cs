// Stand-in for the service's WPF helpers (Google.Play.Games.WpfUtils): bindable view models,
// async commands and a safe window drag.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Google.Play.Games.WpfUtils.ViewModels
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    public class RelayCommand(Func<Task> execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _ = ExecuteAsync();

        /// <summary>
        /// Runs the command and lets the caller wait for it, as a button click cannot.
        /// </summary>
        public Task ExecuteAsync() => execute();
    }
}

namespace Google.Play.Games.WpfUtils.Views
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Drags the window with the left button; DragMove throws when the button is already up.
        /// </summary>
        public static void SafeDragMove(this Window window, MouseButton changedButton)
        {
            if (changedButton != MouseButton.Left || Mouse.LeftButton != MouseButtonState.Pressed) return;
            try
            {
                window.DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
