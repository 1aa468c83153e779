// xunit tests for the MVVM library: RelayCommand, ViewModel notifications, ViewModelEx timers, WindowVM Close.
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MVVM.Commands;
using MVVM.ViewModels;
using Xunit;

// The timer tests count ticks; running classes side by side only adds dispatcher latency.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MVVM.Tests;

public class CommandAndViewModelTests
{
   /// <summary>
   /// Subclasses ViewModel only to expose the protected OnPropertyChanged, so the tests can raise
   /// notifications from outside.
   /// </summary>
   class VM : ViewModel { public void Raise(string name) => OnPropertyChanged(name); }

   [Fact]
   public void RelayCommand_ExecutesWithParameter_GuardDecidesCanExecute()
   {
      object got = null;
      // The guard casts its parameter to int, so CanExecute(1) passes (1 > 0) and CanExecute(0)
      // fails (0 > 0 is false).
      var cmd = new RelayCommand(p => got = p, p => (int)p > 0);
      cmd.Execute(7);
      Assert.Equal(7, got);
      Assert.True(cmd.CanExecute(1));
      Assert.False(cmd.CanExecute(0));
      Assert.True(new RelayCommand(_ => { }).CanExecute(null));  // No guard: always executable
      Assert.Throws<ArgumentNullException>(() => new RelayCommand(null));
   }

   [Fact]
   public void ViewModel_RaisesPropertyChanged_WithNameAndSender()
   {
      var vm = new VM();
      // This is raised before any handler is attached, so it checks that raising with no
      // subscriber does not throw; it must also not show up in got later.
      vm.Raise("Early");  // No listener yet: must not throw
      var got = new List<(object, string)>();
      vm.PropertyChanged += (s, e) => got.Add((s, e.PropertyName));
      vm.Raise("Name");
      // Expects exactly one entry: the "Name" notification, with the view model itself as sender.
      Assert.Equal(new[] { ((object)vm, "Name") }, got);
   }

   [Fact]
   public void WindowVMs_Close_ReachesTheWindowsSubscription()
   {
      var closed = new List<string>();
      var vm = new WindowVM();
      var vmEx = new WindowExVM();
      vm.Close += () => closed.Add("vm");
      vmEx.Close += () => closed.Add("vmEx");
      // Close is a delegate that the test invokes directly; the expected list also checks that
      // each view model called only its own subscriber.
      vm.Close();
      vmEx.Close();
      Assert.Equal(new[] { "vm", "vmEx" }, closed);
   }
}

public class ViewModelExTimerTests
{
   /// <summary>Logs "P:name" for PropertyChanged and "T:name" for OnDispatchTimerOnce</summary>
   class VM : ViewModelEx
   {
      public readonly List<string> Log = new();
      public VM() { PropertyChanged += (s, e) => Log.Add("P:" + e.PropertyName); }
      protected override void OnDispatchTimerOnce(string sName) => Log.Add("T:" + sName);
      public void Delayed(string n, int ms = Delay) => OnPropertyChangedDelayed(n, ms);
      public void Now(string n) => OnPropertyChanged(n);
      public void Start(string n, int ms = Delay) => StartDispatchTimerOnce(n, ms);
      public void Stop(string n) => StopDispatchTimer(n);
      public bool Pending(string n) => IsDispatcherTimerEnabled(n);
   }

   /// <summary>
   /// Every helper's default delay. Run stops pumping after five of these (500 ms), which leaves
   /// room for a timer of up to three delays to fire.
   /// </summary>
   const int Delay = 100;
   /// <summary>
   /// xunit builds a new instance of the test class for each test, so every test starts with an
   /// empty Log.
   /// </summary>
   readonly VM vm = new();

   /// <summary>Runs <paramref name="setup"/> on this thread's dispatcher, then pumps it until a later
   /// timer (five delays on) ends the frame; that timer is also the guard against hanging.</summary>
   static void Run(Action setup)
   {
      var frame = new DispatcherFrame();
      // This DispatcherTimer is created on the test thread, so it ticks on that thread's
      // dispatcher, the same one the view model's timers use.
      var end = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(5 * Delay) };
      end.Tick += (s, e) => { end.Stop(); frame.Continue = false; };
      // Setup is posted so that it runs inside the pushed frame. The end timer starts only after
      // setup, so the 500 ms window is counted from then.
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { setup(); end.Start(); }));
      Dispatcher.PushFrame(frame);
   }

   [Fact]
   public void Delayed_NotifiesOnceAfterTheDelay_WhenCalledRepeatedly()
   {
      int before = -1;
      // before is read at the end of setup, so 0 shows that nothing was raised synchronously; the
      // three calls then produce one P:A.
      Run(() => { vm.Delayed("A"); vm.Delayed("A"); vm.Delayed("A"); before = vm.Log.Count; });
      Assert.Equal(0, before);
      Assert.Equal(new[] { "P:A" }, vm.Log);
   }

   [Fact]
   public void ImmediateChange_CancelsOnlyThatPropertysDelayedOne()
   {
      // Now("A") raises P:A at once and drops the pending delayed A. B still arrives after 100 ms,
      // which gives the order P:A, P:B.
      Run(() => { vm.Delayed("A"); vm.Delayed("B"); vm.Now("A"); });
      Assert.Equal(new[] { "P:A", "P:B" }, vm.Log);
   }

   [Fact]
   public void TimerOnce_FiresOnce_IsPendingUntilThen_AndStopCancelsIt()
   {
      bool pending = false;
      // pending is read while t is still queued; after the frame ends, t has fired once and the
      // stopped u has not.
      Run(() => { vm.Start("t"); vm.Start("u"); vm.Stop("u"); pending = vm.Pending("t"); });
      Assert.True(pending);
      Assert.False(vm.Pending("t"));
      Assert.Equal(new[] { "T:t" }, vm.Log);
   }

   [Fact]
   public void PropertyAndCustomTimersOfTheSameName_BothArrive_WithColonsKept()
   {
      // The property timer fires at 100 ms and the custom one at 300 ms, so P comes before T; both
      // names keep the colon.
      Run(() => { vm.Delayed("1:x"); vm.Start("1:x", 3 * Delay); });
      Assert.Equal(new[] { "P:1:x", "T:1:x" }, vm.Log);
   }

   [Fact]
   public void Dispose_StopsPendingTimers()
   {
      // Dispose runs inside setup, before either 100 ms timer is due, so nothing reaches the log
      // in the 500 ms window.
      Run(() => { vm.Delayed("A"); vm.Start("t"); ((IDisposable)vm).Dispose(); });
      Assert.False(vm.Pending("t"));
      Assert.Empty(vm.Log);
   }
}
