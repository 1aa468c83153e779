namespace MVVM.Commands;
using System;
using System.Windows.Input;

public class RelayCommand : ICommand
{
   readonly Action<object> m_execute;
   readonly Predicate<object> m_canExecute;

   /// <see cref="T:System.EventHandler" />
   public event EventHandler CanExecuteChanged
   {
      // Subscribers go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
      // input and focus changes. This class never raises the event itself.
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
   }

   /// <summary> Constructor for <see cref="RelayCommand"/> </summary>
   /// <param name="execute">Command execution callback</param>
   /// <param name="canExecute">Optinal guard callback for the command execution possibility check</param>
   public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
   {
      // The execute callback is required. The guard may be null.
      if( execute == null )
         throw new ArgumentNullException("execute");
      m_execute = execute;
      m_canExecute = canExecute;
   }

   /// <summary>
   /// <see cref="M:System.Windows.Input.ICommand.CanExecute(System.Object)" />
   /// </summary>
   /// <returns/>
   [System.Diagnostics.DebuggerStepThrough]
   public bool CanExecute(object parameter)
   {
      // Without a guard the command is always executable.
      return m_canExecute == null || m_canExecute(parameter);
   }

   /// <summary>
   /// <see cref="M:System.Windows.Input.ICommand.Execute(System.Object)" />
   /// </summary>
   /// <param name="parameter"></param>
   public void Execute(object parameter)
   {
      m_execute(parameter);
   }
}
