namespace MVVM.ViewModels;

using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

/// <summary>
/// Timer keys combine the type and the name, so a property timer and a custom timer with the same
/// name never collide.
/// </summary>
public abstract class ViewModelEx : ViewModel, IDisposable
{
   //---------------
   #region _private

   enum ETimerType { OnPropertyChanged = 1, Custom = 2 }

   /// <summary>Map of dispatcher timers. Dictionary with 2 keys. E.g. (1. Property changed 2. Custom); (1. Property name 2. Custom delegate name)</summary>
   Dictionary<string, DispatcherTimer> m_mapTimers = null;

   //---------------
   protected virtual void OnPropertyChangedDelayed(string propertyName, int ms = 1) { StartTimer(ETimerType.OnPropertyChanged, propertyName, ms); }

   /// <summary>
   /// An immediate notification cancels any pending delayed one for the same property, so listeners
   /// see one change instead of two.
   /// </summary>
   protected override void OnPropertyChanged(string propertyName)
   {
      StopTimer(ETimerType.OnPropertyChanged, propertyName);  // Just in case
   
      // Normal route
      base.OnPropertyChanged(propertyName);
   }

   //---------------
   /// <summary>Start one-time timer with this name</summary>
   protected void StartDispatchTimerOnce(string sName, int ms) { StartTimer(ETimerType.Custom, sName, ms); }

   /// <summary>Stop one-time timer</summary>
   protected void StopDispatchTimer(string sName) { StopTimer(ETimerType.Custom, sName); }

   /// <summary>Check one-time timer after tick</summary>
   protected bool IsDispatcherTimerEnabled(string sName)
   {
      DispatcherTimer t = null;
      var           sKey = BuildTimerKey(ETimerType.Custom, sName);
      return m_mapTimers == null ? false
       : m_mapTimers.TryGetValue(sKey, out t) ? t.IsEnabled : false;
   }

   //---------------
   /// <summary><see cref="StartDispatchTimerOnce"/> timer has expired</summary>
   protected virtual void OnDispatchTimerOnce(string sName) { }

   //---------------
   static string BuildTimerKey(ETimerType eType, string sName) { return string.Format("{0}:{1}", ((int)eType).ToString(), sName); }

   /// <summary>Split Key from the Worker Timer to call parametrized virtual timer handler</summary>
   static bool ParseTimerKey(string sKey, out ETimerType eType, out string sName)
   {
      int  nSep = -1;
      string sPrefix = null;

      int    nType = -1;

      eType = ETimerType.OnPropertyChanged;
      sName = null;
      if( sKey == null )
         return false;

      // Split at the first ':' only, since the prefix is always the numeric type and names may
      // contain colons. E.g. "2:a:b" gives Custom and "a:b".
      nSep = sKey.IndexOf(':');
      if( nSep <= 0 )
         return false;

      sPrefix = sKey.Substring(0, nSep);
      // A key ending in ':' yields an empty name instead of failing.
      sName = (nSep + 1 < sKey.Length) ? sKey.Substring(nSep + 1) : string.Empty;

      if( !int.TryParse(sPrefix, out nType) )
         return false;

      eType = (ETimerType)nType;
      return true;
   }//ParseTimerKey

   //---------------
   /// <summary>Stops one of the multiple timer tasks by name</summary>
   void StopTimer(ETimerType eType, string sName)
   {
      DispatcherTimer t = null;
      string          sKey = BuildTimerKey(eType, sName);

      if( (m_mapTimers != null) && m_mapTimers.TryGetValue(sKey, out t) && t.IsEnabled )
         t.Stop();
   }

   /// <summary>Starts timer(s) to track this property changes or a task with a name one-time</summary>
   /// <param name="sName">Name of the timer for this property or user defined key</param>
   void StartTimer(ETimerType eType, string sName, int ms)
   {
      DispatcherTimer t = null;
      string          sKey = BuildTimerKey(eType, sName);

      // Restarting an existing timer resets its countdown, so repeated calls within the interval
      // produce one tick after the last call.
      if( (m_mapTimers != null) && m_mapTimers.TryGetValue(sKey, out t) )
      {
         if( t.IsEnabled )
            t.Stop();
      }
      else
      {
         t = new DispatcherTimer();
         t.Tick += OnTimer;
         t.Tag = sKey;  // So we can link back whatever
         if( m_mapTimers == null )
            m_mapTimers = new Dictionary<string, DispatcherTimer>();

         // Timers stay in the map after firing and are reused for the same key.
         m_mapTimers.Add(sKey, t);  // There is no t.Key property
      }

      // A TimeSpan tick is 100 ns, so 1 ms is 10,000 ticks. E.g. 250 ms gives 2,500,000. The long
      // literal keeps the product from overflowing int.
      t.Interval = new TimeSpan(ms * 10000L);  // C# int is not TimeSpan !!!erg
      t.Start();
   }

   /// <summary>System Timer callback. Calls either OnPropertyChanged or OnDispatchTimerOnce</summary>
   /// <param name="sender"></param>
   /// <param name="e"></param>
   void OnTimer(object sender, EventArgs e)
   {
      DispatcherTimer timer = sender as DispatcherTimer;
      ETimerType     eType;
      string         sName;

      if( timer == null )
         return;

      // Stopping first makes each start fire once. The handler may start it again.
      if( timer.IsEnabled )
         timer.Stop();

      if( !ParseTimerKey((string)timer.Tag, out eType, out sName) )
         return;

      switch( eType )
      {
      case ETimerType.OnPropertyChanged:  // Normal base (virtaul) property change
         OnPropertyChanged(sName);   // Delayed normal change
         break;

      case ETimerType.Custom:
         OnDispatchTimerOnce(sName);  // Derived post timer handler
         break;

      default:
         break;
      }
   }//OnTimer

   #endregion _private
   #region _IDisposable

   /// <summary>Called before full-cleanup and by the <see cref="Dispose"/>.</summary>
   protected virtual void DisposeHandler()
   {
      if( m_mapTimers != null )
      {
         foreach( var pair in m_mapTimers )
         {
            if( pair.Value.IsEnabled )
               pair.Value.Stop();
         }
      }
   }

   /// <summary>
   /// <see cref="IDisposable.Dispose"/>
   /// </summary>
   void IDisposable.Dispose()
   {
      DisposeHandler();
      // Skips the finalizer after an explicit dispose, so DisposeHandler does not run a second
      // time.
      GC.SuppressFinalize(this);
   }

   /// <summary>Destructor</summary>
   ~ViewModelEx()
   {
      DisposeHandler();
   }

   #endregion IDisposable

   /// <summary>Default constructor</summary>
   protected ViewModelEx() { }
} //ViewModelEx
