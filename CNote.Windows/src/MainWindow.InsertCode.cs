/*
 * Builds three dialog-driven actions for the main window. Source insertion runs two dialogs in
 * sequence: one fetches the repository's refs, and the chosen commit then scopes the file list in
 * the second. It finally posts an insert command to the editor of the selected tab. The command
 * palette maps a chosen label to an existing window action. The delete confirmation reduces a
 * dialog result to a yes-or-no answer.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CNote.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A command for the editor page, posted as {type, text}.
    /// </summary>
    private sealed record CommandMessage(string Type, string Text);
    /// <summary>
    /// Returns quietly when there is no API client, on Cancel or with nothing selected.
    /// </summary>
    private async Task InsertCodeAsync(string id)
    {
        if(api==null)return;
        var refs = await api.RequestAsync<JsonElement>(HttpMethod.Get, $"repositories/{id}/refs");
        var combo=new ComboBox{MinWidth=400};
        // Each item shows the ref name and keeps its commit in Tag, so later steps use a fixed
        // commit rather than a movable ref. A ref object lacking "ref" or "commit" makes
        // GetProperty throw.
        foreach(var r in refs.EnumerateArray())combo.Items.Add(new ComboBoxItem{Content=r.GetProperty("ref").GetString(),Tag=r.GetProperty("commit").GetString()});
        // Preselecting the first ref lets Browse work without a click; with no refs, the
        // selected-item check below ends the method.
        if(combo.Items.Count>0)combo.SelectedIndex=0;
        var firstDialog=new ContentDialog{Title="Choose Git ref",Content=combo,PrimaryButtonText="Browse",CloseButtonText="Cancel",XamlRoot=Root.XamlRoot};
        if(await firstDialog.ShowAsync()!=ContentDialogResult.Primary||combo.SelectedItem is not ComboBoxItem selected)return;
        var commit=(string)selected.Tag;
        var tree=await api.RequestAsync<JsonElement>(HttpMethod.Get,$"repositories/{id}/tree?commit={commit}");
        var paths=new ComboBox{Header="File",ItemsSource=tree.GetProperty("paths").EnumerateArray().Select(v=>v.GetString()).ToArray(),MinWidth=500};
        var start=new NumberBox{Header="First line",Value=1,Minimum=1};var end=new NumberBox{Header="Last line",Value=20,Minimum=1};
        var panel=new StackPanel{Spacing=10};panel.Children.Add(paths);panel.Children.Add(start);panel.Children.Add(end);var dialog=new ContentDialog{Title="Insert source reference",Content=panel,PrimaryButtonText="Insert",CloseButtonText="Cancel",XamlRoot=Root.XamlRoot};
        if(await dialog.ShowAsync()!=ContentDialogResult.Primary||paths.SelectedItem is not string path)return;
        // Accepts at most 5000 lines counting both ends: first 1, last 5000 gives a difference of
        // 4999. An empty field (NaN) or a last line before the first is rejected, and the exception
        // leaves this method without inserting anything.
        if(double.IsNaN(start.Value)||double.IsNaN(end.Value)||end.Value<start.Value||end.Value-start.Value>4999)throw new ArgumentException("Choose a range of 1–5000 lines");
        if(Tabs.SelectedItem is TabViewItem tab&&tab.Tag is string noteId&&editors.TryGetValue(noteId,out var editor))editor.Host.Post(new CommandMessage("insert",$"\n[Source code](cnote://code/{id}/{commit}/{Uri.EscapeDataString(path)}#L{(int)start.Value}-L{(int)end.Value})\n"));
    }
    private async Task CommandPaletteAsync()
    {
        // These labels must match the switch cases below exactly, or a chosen command does
        // nothing.
        var commands=new[]{"New note","New whiteboard","Search documents","Refresh","Download for offline use","Workspace members","Code repositories","Server and account"};
        var list=new ListView{ItemsSource=commands,SelectedIndex=0,MinWidth=440};
        var search=new TextBox{PlaceholderText="Type a command…"};
        // The filter is re-applied on every keystroke.
        search.TextChanged+=(_,_)=>FilterCommands(list,commands,search);
        var panel=new StackPanel{Spacing=12};panel.Children.Add(search);panel.Children.Add(list);
        var dialog=new ContentDialog{Title="Commands",Content=panel,PrimaryButtonText="Run",CloseButtonText="Cancel",XamlRoot=Root.XamlRoot};
        // If the list has no selected item, no command runs.
        if(await dialog.ShowAsync()!=ContentDialogResult.Primary||list.SelectedItem is not string command)return;
        // Any command's exception is shown in the status text instead of propagating out of the
        // palette.
        try
        {
            switch(command)
            {
                case "New note":await NewAsync("note");break;
                case "New whiteboard":await NewAsync("board");break;
                case "Search documents":Search.Focus(FocusState.Keyboard);break;
                case "Refresh":await RefreshAsync();break;
                case "Download for offline use":await CacheWorkspacesAsync();break;
                case "Workspace members":await MembersAsync();break;
                case "Code repositories":await ManageReposAsync();break;
                // Calls the settings click handler directly, with the window as sender.
                case "Server and account":SettingsClicked(this,new RoutedEventArgs());break;
            }
        }
        catch(Exception e){ViewModel.Status=e.Message;}
    }
    /// <summary>
    /// True only for the Delete button; Cancel or dismissing the dialog gives false.
    /// </summary>
    private async Task<bool> ConfirmDeleteAsync(string title,string detail)
    {
        var dialog=new ContentDialog{Title=title,Content=detail,PrimaryButtonText="Delete",CloseButtonText="Cancel",XamlRoot=Root.XamlRoot};
        return await dialog.ShowAsync()==ContentDialogResult.Primary;
    }
}
