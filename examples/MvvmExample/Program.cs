// Console example: a WindowExVM with a RelayCommand, a delayed property change, a one-shot timer and Close.
namespace MvvmExample;

using System;
using System.Windows.Threading;
using MVVM;
using MVVM.Commands;

/// <summary>View model of the pretend window: a counter raised by a command</summary>
class CounterVM : WindowExVM
{
   int m_count;

   /// <summary>Adds its parameter to <see cref="Count"/>; only positive numbers are accepted</summary>
   public RelayCommand AddCommand { get; }

   public int Count => m_count;

   public CounterVM()
   {
      AddCommand = new RelayCommand(p =>
      {
         m_count += (int)p;
         Console.WriteLine($"AddCommand executed with {p}");
         OnPropertyChangedDelayed(nameof(Count), 50);  // Calls within 50 ms give one notification
      }, p => p is int n && n > 0);
   }

   /// <summary>Closes the window 100 ms from now</summary>
   public void CloseLater() => StartDispatchTimerOnce("close", 100);

   protected override void OnDispatchTimerOnce(string sName)
   {
      Console.WriteLine($"Timer '{sName}' fired");
      Close?.Invoke();
   }
}

static class Program
{
   static int Main()
   {
      var vm = new CounterVM();
      var frame = new DispatcherFrame();
      int exitCode = 0;

      // The "window": listens for changes and closes when the view model asks
      vm.PropertyChanged += (s, e) => Console.WriteLine($"PropertyChanged: {e.PropertyName} = {((CounterVM)s).Count}");
      vm.Close += () => { Console.WriteLine("Window closed"); frame.Continue = false; };

      Console.WriteLine($"CanExecute(0) = {vm.AddCommand.CanExecute(0)}, CanExecute(2) = {vm.AddCommand.CanExecute(2)}");
      vm.AddCommand.Execute(2);
      vm.AddCommand.Execute(3);
      vm.CloseLater();

      // Guard: end with an error instead of hanging if Close never arrives
      var guard = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      guard.Tick += (s, e) => { Console.WriteLine("Timed out"); exitCode = 1; frame.Continue = false; };
      guard.Start();

      Dispatcher.PushFrame(frame);
      guard.Stop();
      ((IDisposable)vm).Dispose();
      return exitCode;
   }
}
