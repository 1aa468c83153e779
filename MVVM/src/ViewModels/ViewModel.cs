namespace MVVM.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

//-----------------
/// <summary>Base class for all ViewModel classes, implements <see cref="INotifyPropertyChanged"/></summary>
public abstract class ViewModel : INotifyPropertyChanged
{
   //-----------------
   /// <summary>Default constructor</summary>
   protected ViewModel() { }

   //-----------------
   /// <summary><see cref="INotifyPropertyChanged.PropertyChanged"/></summary>
   public event PropertyChangedEventHandler PropertyChanged;

   //-----------------
   /// <summary>Gets the display name of this ViewModel; It can be binded to UI</summary>
   public virtual string DisplayName { get; protected set; }

   //-----------------
   /// <summary>Triggers the PropertyChanged event; It can be overriden in derived classes.</summary>
   /// <param name="propertyName">Name of the property which was changed; This will be passed to the PropertyChanged event handlers</param>
   protected virtual void OnPropertyChanged(string propertyName)
   {
      // Copy to a local so a handler removed between the null check and the call cannot leave a
      // null delegate to invoke.
      var pDelegate = this.PropertyChanged;
      if( pDelegate != null )
      {
         // The event args are only allocated when someone is listening.
         var args = new PropertyChangedEventArgs(propertyName);
         pDelegate(this, args);
      }
   }
} //ViewModel
