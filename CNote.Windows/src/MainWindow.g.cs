#pragma warning disable 1591

namespace CNote.Windows
{
    partial class MainWindow : 
        global::Microsoft.UI.Xaml.Window, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        private partial class MainWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainWindow_Bindings
        {
            public bool SetDataRoot(object newDataRoot)
            {
                // Unsubscribe from changes to previous data context if needed
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::CNote.Windows.MainWindow>(newDataRoot);
                    return true;
                }
                return false;
            }

            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }

            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }

            // Update methods
            // Update_ (MainWindow obj, Int32 phase)
            private void Update_(global::CNote.Windows.MainWindow obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel(obj.ViewModel, phase);
                    }
                }
            }

            // Update_ViewModel (ShellViewModel obj, Int32 phase)
            private void Update_ViewModel(global::CNote.Windows.ShellViewModel obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_ViewModel_Status(obj.Status, phase);
                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_ViewModel_Workspaces(obj.Workspaces, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_ViewModel_AccountName(obj.AccountName, phase);
                    }
                }
            }

            // Update_ViewModel_Status (String obj, Int32 phase)
            private void Update_ViewModel_Status(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::CNote.Windows.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj9, obj, null);
                }
            }

            // Update_ViewModel_Workspaces (ObservableCollection<Workspace> obj, Int32 phase)
            private void Update_ViewModel_Workspaces(global::System.Collections.ObjectModel.ObservableCollection<global::CNote.Core.Workspace> obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::CNote.Windows.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj15, obj, null);
                }
            }

            // Update_ViewModel_AccountName (String obj, Int32 phase)
            private void Update_ViewModel_AccountName(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::CNote.Windows.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj21, obj, null);
                }
            }

            [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class MainWindow_obj1_BindingsTracking
            {
                private global::System.WeakReference<MainWindow_obj1_Bindings> weakRefToBindingObj; 
                private global::CNote.Windows.ShellViewModel cache_ViewModel;

                public MainWindow_obj1_BindingsTracking(MainWindow_obj1_Bindings obj) 
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainWindow_obj1_Bindings>(obj); 
                }

                public MainWindow_obj1_Bindings TryGetBindingObject()
                {
                    MainWindow_obj1_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            // Binding object has been GC'd; remove the reference to it
                            weakRefToBindingObj = null;

                            // For x:Bind, normally this won't happen since the reference to this object is weak; we don't
                            // expect it would get GC'd before the windows goes away. However, with reentrant LR we could have run into this
                            // scenario and released the listeners here to avoid a leak.
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_ViewModel(null);
                }

                public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::CNote.Windows.MainWindow.MainWindow_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::CNote.Windows.ShellViewModel source = sender as global::CNote.Windows.ShellViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if(source != null)
                            {
                                bindings.Update_ViewModel_Status(source.Status, DATA_CHANGED);
                                bindings.Update_ViewModel_AccountName(source.AccountName, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            if (propName == "Status")
                            {
                                if (source != null)
                                {
                                    bindings.Update_ViewModel_Status(source.Status, DATA_CHANGED);
                                }
                            }
                            else if (propName == "AccountName")
                            {
                                if (source != null)
                                {
                                    bindings.Update_ViewModel_AccountName(source.AccountName, DATA_CHANGED);
                                }
                            }
                        }

                    }
                }

                public void UpdateChildListeners_ViewModel(global::CNote.Windows.ShellViewModel obj)
                {
                    if (obj != this.cache_ViewModel)
                    {
                        if (this.cache_ViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ViewModel).PropertyChanged -= PropertyChanged_ViewModel;
                            this.cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }
            };
        };
    }
}

#pragma warning restore 1591
