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
  public SchemeViewModel(MainMenuViewModel p, int item)
  {
    Index = item;
    Select = p.SelectEffect;

    DisplayName = LangDict.Shared.Get(p.GetCatalog().Schemes[item].display_name);
    
    IsSelected = p.GetCatalog().CurrentIndex.Select(i => i == item);
  }
  
  public int Index {get;}
  
  public string DisplayName { get; }

  public IObservable<bool> IsSelected{get;}

  public ReactiveCommand<SchemeViewModel, Unit> Select { get; }
}
}
