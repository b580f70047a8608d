/*
 * Presents one entry of the catalog's schemes, with its translated name, its selection state and
 * the menu's shared select command.
 */
using System.Reactive.Subjects;
using System.Reactive.Linq;
using ReactiveUI;
using DortaRa.TickeysMac;
using System.Reactive;
using DortaRa.RxEx;
using System.Reactive.Concurrency;
using System;
using DortaRa.I18N;
using Avalonia.Threading;

namespace DortaRa.TickeysWin
{
public class SchemeViewModel
{
  public SchemeViewModel(MainMenuViewModel menu, int index)
  {
    Index = index;
    Select = menu.SelectEffect;

    DisplayName = LangDict.Shared.Get(menu.GetCatalog().Schemes[index].display_name);
    
    // Emits true while the catalog's current index equals this entry's index.
    IsSelected = menu.GetCatalog().CurrentIndex.Select(i => i == index);
  }
  
  public int Index {get;}
  
  public string DisplayName { get; }

  public IObservable<bool> IsSelected{get;}

  public ReactiveCommand<SchemeViewModel, Unit> Select { get; }
}
}
