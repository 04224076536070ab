/*
 * Declares an attached string property, AliasIds, that any WPF DependencyObject can carry. It
 * defaults to empty, and the static Set/Get pair reads and writes it on the given element.
 */
using System.Windows;
using ProgressBoard.Application.Shell;

namespace ProgressBoard.Application.Shell;

public static class ControlContract
{
    public static readonly DependencyProperty AliasIdsProperty=DependencyProperty.RegisterAttached("AliasIds",typeof(string),typeof(ControlContract),new PropertyMetadata(string.Empty));
    public static void SetAliasIds(DependencyObject element,string value)=>element.SetValue(AliasIdsProperty,value);
    public static string GetAliasIds(DependencyObject element)=>(string)element.GetValue(AliasIdsProperty);
}
