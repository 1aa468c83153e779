namespace MVVM;

using System;
using MVVM.ViewModels;

/// <summary>Base class for viewmodel which contains the parent window</summary>
public class WindowVM : ViewModel
{
   //-----------------
   /// <summary>Reference to a UI control parent window; It can be suscribed by other window controls</summary>
   public Action Close = null;

   //-----------------
   /// <summary>Default constructor</summary>
   public WindowVM() { }
} //WindowVM

//-----------------
/// <summary>Base class for viewmodel which contains the parent window. The same as <see cref="WindowVM"/>, but extended</summary>
public class WindowExVM : ViewModelEx
{
   //-----------------
   /// <summary>Reference to a UI control parent window; It can be suscribed by other window controls</summary>
   public Action Close = null;

   //-----------------
   /// <summary>Default constructor</summary>
   public WindowExVM() { }
} //WindowExVM
