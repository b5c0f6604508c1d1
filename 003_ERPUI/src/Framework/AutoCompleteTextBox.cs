using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ERP.UI.Framework
{
    /// <summary>
    ///     AutoCompleteTextBox is a single line editable combo box and Multi Select combo box where user can start typing the search terms
    ///     and matching values will come shows in the suggestion list
    ///     Here user can select multiple Items from Items Source.
    /// </summary>
    #region Template Parts

    //     PART_Editor
    //     Editor TextBox for Search Field
    //     Type: TextBox
    //     Optional
    [TemplatePart(Name = AutoCompleteTextBox.PartEditor, Type = typeof(TextBox))]

    //     PART_Popup
    //     Popup Control subsequent Selector.
    //     Type: Popup
    //     Required
    [TemplatePart(Name = AutoCompleteTextBox.PartPopup, Type = typeof(Popup))]

    //     PART_Selector
    //     selection Control For AutoCompleteTextBox.
    //     Type: Selector
    //     Required
    [TemplatePart(Name = AutoCompleteTextBox.PartSelector, Type = typeof(Selector))]

    //     PART_OpenPopup
    //     Button For Open Or Close Popup
    //     Type: Button
    //     Optional
    [TemplatePart(Name = AutoCompleteTextBox.PartOpenPopup, Type = typeof(Button))]

    //     PART_DataGrid
    //     DataGrid For show multi properties
    //     Type: DataGrid
    //     Optional
    [TemplatePart(Name = AutoCompleteTextBox.PartDataGrid, Type = typeof(DataGrid))]

    #endregion
    public class AutoCompleteTextBox : Control, INotifyPropertyChanged
    {
        /// <summary>
        ///     Using a DependencyProperty as the backing store for SelectedItems.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(default(IList), OnSelectedItemsChanged));

        /// <summary>
        ///     Part: Editor TextBox
        /// </summary>
        public const string PartEditor = "PART_Editor";

        /// <summary>
        ///     Part: Popup
        /// </summary>
        public const string PartPopup = "PART_Popup";

        /// <summary>
        ///     Part: List Data which show in Popup
        /// </summary>
        public const string PartSelector = "PART_Selector";

        /// <summary>
        ///     Part: Button for toggle open and close the popup
        /// </summary>
        public const string PartOpenPopup = "PART_OpenPopup";

        /// <summary>
        ///     Part: the Container of Columns show in Popup Selector
        /// </summary>
        public const string PartDataGrid = "PART_DataGrid";

        /// <summary>
        ///     Items selected in multiple select mode
        /// </summary>
        public IList SelectedItems
        {
            // In multiple select mode this must hold a list that accepts Add and Remove, since
            // DataGrid_SelectionChanged edits it in place; assigning a new list re-renders the
            // editor text through OnSelectedItemsChanged.
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        /// <summary>
        /// Copied column by column into PART_DataGrid only in OnApplyTemplate, and only when
        /// SelectorIsGrid is true and the grid part exists; columns added to the collection later
        /// do not reach the grid.
        /// </summary>
        public ObservableCollection<DataGridColumn> PopupColumns
        {
            get { return (ObservableCollection<DataGridColumn>)GetValue(PopupColumnsProperty); }
            set { SetValue(PopupColumnsProperty, value); }
        }

        /// <summary>
        /// Read only in OnApplyTemplate. True, the default, makes PART_DataGrid the selector and
        /// collapses the ListBox; false uses the ListBox and collapses the grid. If it is true but
        /// the template has no grid, ItemsSelector is never set and FilterItems returns without
        /// searching.
        /// </summary>
        public bool SelectorIsGrid
        {
            get { return (bool)GetValue(SelectorIsGridProperty); }
            set { SetValue(SelectorIsGridProperty, value); }
        }

        /// <summary>
        ///     Determines whether multiple items can be selected
        /// </summary>
        public bool MulptipleSelectMode
        {
            // Also read by OnApplyTemplate, which turns on extended row selection for the grid
            // only if this is already true; elsewhere it switches text rendering, key handling and
            // suggestion display between SelectedItem and SelectedItems.
            get { return (bool)GetValue(MulptipleSelectModeProperty); }
            set { SetValue(MulptipleSelectModeProperty, value); }
        }

        /// <summary>
        ///     Using a DependencyProperty as the backing store for MultiplySelectMode.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty MulptipleSelectModeProperty =
            DependencyProperty.Register(nameof(MulptipleSelectMode), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for SelectorIsGrid.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty SelectorIsGridProperty =
            DependencyProperty.Register(nameof(SelectorIsGrid), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(true));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for Delay.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
            DependencyProperty.Register(nameof(Delay), typeof(int), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(200));


        /// <summary>
        ///     Using a DependencyProperty as the backing store for DisplayMember.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register(nameof(DisplayMember), typeof(string), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for PopupButtonVisibility.  This enables animation, styling,
        ///     binding, etc...
        /// </summary>
        public static readonly DependencyProperty ButtonVisibilityProperty =
            DependencyProperty.Register(nameof(ButtonVisibility), typeof(Visibility), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(Visibility.Visible));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for IsDropDownOpen.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false, OnDropDownOpenChanged));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for IsLoading.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for IsReadOnly.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for ClearButton.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty ClearButtonProperty =
            DependencyProperty.Register(nameof(ClearButton), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for SelectAllDisplayText.  This enables animation, styling,
        ///     binding, etc...
        /// </summary>
        public static readonly DependencyProperty SelectAllDisplayTextProperty =
            DependencyProperty.Register(nameof(SelectAllDisplayText), typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for ItemTemplate.  This enables animation, styling, binding,
        ///     etc... Provides a data template used to display each item in the control's items collection.
        /// </summary>
        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for ContentTemplate.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty ContentTemplateProperty =
            DependencyProperty.Register(nameof(ContentTemplate), typeof(ControlTemplate), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for ItemTemplateSelector.  This enables animation, styling,
        ///     binding, etc...
        /// </summary>
        public static readonly DependencyProperty ItemTemplateSelectorProperty =
            DependencyProperty.Register(nameof(ItemTemplateSelector), typeof(DataTemplateSelector), typeof(AutoCompleteTextBox));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for LoadingContent.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty LoadingContentProperty =
            DependencyProperty.Register(nameof(LoadingContent), typeof(object), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for Provider.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty ProviderProperty = DependencyProperty.Register(nameof(Provider), typeof(ERP.Service.Framework.EntityListSearchModel), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for SelectedItem.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null, OnSelectedItemChanged));
        /// <summary>
        ///     Using a DependencyProperty as the backing store for Text.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Setting this pushes the value straight into the editor through OnDisplayTextChanged; the
        /// editor's own edits are not written back here, they go to Text.
        /// </summary>
        public static readonly DependencyProperty EditorTextProperty = DependencyProperty.Register("EditorText", typeof(string), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(string.Empty, OnDisplayTextChanged));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for MaxLength.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register(nameof(MaxLength), typeof(int), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(0));
        /// <summary>
        ///     Using a DependencyProperty as the backing store for CharacterCasing.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty CharacterCasingProperty = DependencyProperty.Register(nameof(CharacterCasing), typeof(CharacterCasing), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(CharacterCasing.Normal));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for MaxPopUpHeight.  This enables animation, styling, binding,
        ///     etc...
        /// </summary>
        public static readonly DependencyProperty MaxPopUpHeightProperty = DependencyProperty.Register("MaxPopUpHeight", typeof(int), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(600));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for PopupWidht.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty PopupWidhtProperty = DependencyProperty.Register(nameof(PopupWidht), typeof(double), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(400.0));

        /// <summary>
        ///     Using a DependencyProperty as the backing store for PopupColumns.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty PopupColumnsProperty = DependencyProperty.Register(nameof(PopupColumns), typeof(ObservableCollection<DataGridColumn>), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Chosen in FilterItems: true fetches through GetSuggestionsAsync and
        /// Provider.GetItemsAsync, false reads Provider.Items synchronously in GetSuggestions.
        /// </summary>
        public static readonly DependencyProperty AsyncSearchProperty = DependencyProperty.Register("AsyncSearch", typeof(bool), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));

        // Using a DependencyProperty as the backing store for Watermark.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(string.Empty));

        // Using a DependencyProperty as the backing store for ItemService.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ItemServiceProperty =
            DependencyProperty.Register(nameof(ItemService), typeof(ERP.Service.Framework.IEntityService), typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(null, OnItemServiceChanged));

        /// <summary>
        /// Cache behind the BindingEvaluator property; stays null until DisplayMember is non-empty
        /// at a read.
        /// </summary>
        private BindingEvaluator _bindingEvaluator;

        static AutoCompleteTextBox()
        {
            // Without this override WPF would look up the default style of Control instead of one
            // keyed by this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoCompleteTextBox),
                new FrameworkPropertyMetadata(typeof(AutoCompleteTextBox)));
        }

        /// <summary>
        /// Called for every new list assigned to SelectedItems, in either mode. Adding or removing
        /// items inside the same list does not raise it, which is why DataGrid_SelectionChanged
        /// re-renders the text itself.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (AutoCompleteTextBox)d;
            control.SetDisplayText(e.NewValue);
        }

        public ControlTemplate ContentTemplate
        {
            get { return (ControlTemplate)GetValue(ContentTemplateProperty); }
            set { SetValue(ContentTemplateProperty, value); }
        }

        public int MaxPopupHeight
        {
            get { return (int)GetValue(MaxPopUpHeightProperty); }
            set { SetValue(MaxPopUpHeightProperty, value); }
        }

        public BindingEvaluator BindingEvaluator
        {
            // Built from a Binding on DisplayMember the first time it is read with a non-empty
            // DisplayMember and kept from then on, so a later change of DisplayMember does not
            // rebuild it. While it is null, SetDisplayText clears the editor for any non-null
            // item.
            get
            {
                if (_bindingEvaluator == null && !string.IsNullOrEmpty(DisplayMember))
                    _bindingEvaluator = new BindingEvaluator(new Binding(DisplayMember));
                return _bindingEvaluator;
            }
        }

        public CharacterCasing CharacterCasing
        {
            get { return (CharacterCasing)GetValue(CharacterCasingProperty); }
            set { SetValue(CharacterCasingProperty, value); }
        }

        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        public double PopupWidht
        {
            get { return (double)GetValue(PopupWidhtProperty); }
            set { SetValue(PopupWidhtProperty, value); }
        }


        /// <summary>
        ///     Additional lag before refreshing Items after Text input in milliseconds
        /// </summary>
        public int Delay
        {
            get { return (int)GetValue(DelayProperty); }
            set { SetValue(DelayProperty, value); }
        }

        public string DisplayMember
        {
            get { return (string)GetValue(DisplayMemberProperty); }
            set { SetValue(DisplayMemberProperty, value); }
        }

        /// <summary>
        /// Assigned in OnApplyTemplate from PART_Editor; until then SetDisplayText,
        /// OnSelectedItemChanged and OnDisplayTextChanged return without doing anything.
        /// </summary>
        public TextBox Editor { get; set; }
        public DispatcherTimer FetchTimer { get; set; }
        /// <summary>
        /// The text last typed by the user, set in Editor_TextChanged and used as the search text.
        /// It is cleared on commit and when a search returns null, gets a newline appended on
        /// Return, and SetDisplayText(null) writes it back into the editor.
        /// </summary>
        public string Filter { get; set; }
        /// <summary>
        /// The text rendered from the current or highlighted item by SetDisplayText, or null.
        /// Editor_TextChanged compares the editor against it so that text the control writes itself
        /// is not taken as a new search.
        /// </summary>
        public string DisplayText { get; set; }

        /// <summary>
        ///     Visibility of the PopupButton
        /// </summary>
        public Visibility ButtonVisibility
        {
            get { return (Visibility)GetValue(ButtonVisibilityProperty); }
            set { SetValue(ButtonVisibilityProperty, value); }
        }

        /// <summary>
        ///     Visibility of the button for adding a new item
        /// </summary>
        public Visibility AddNewItemVisibility
        {
            // Computed on each read rather than stored; bindings learn of a change only through
            // PropertyChanged, which OnItemServiceChanged and OnSelectedItemChanged raise.
            get { return (ItemService != null && SelectedItem == null) ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        ///     Visibility of the button for clearing the selection
        /// </summary>
        public Visibility ClearSelectionVisibility
        {
            // Also computed on read. Its change notification is raised only from
            // OnSelectedItemChanged, so a change of ClearButton alone is not announced.
            get { return (ClearButton && SelectedItem != null) ? Visibility.Visible : Visibility.Collapsed; }
        }

        private ICommand _addNewItem;

        public ICommand AddNewItemCommand
        {
            get
            {
                // Created on first read and reused, so bindings get the same command instance each
                // time.
                if (_addNewItem == null)
                {
                    _addNewItem = new ERP.Service.Framework.RelayCommand(p => AddNewItem());
                }
                return _addNewItem;
            }
        }

        private ICommand _clearSelectionCommand;

        public ICommand ClearSelectionCommand
        {
            get
            {
                if (_clearSelectionCommand == null)
                {
                    // Clearing SelectedItem runs OnSelectedItemChanged, which, once the editor
                    // exists, puts Filter back into the editor and refreshes both button
                    // visibilities.
                    _clearSelectionCommand = new ERP.Service.Framework.RelayCommand(p => SelectedItem = null);
                }
                return _clearSelectionCommand;
            }
        }

        public void AddNewItem()
        {
            // Runs only with an ItemService. The new item is created first and the save callback
            // attached before the window opens, so the callback is in place before the window is
            // shown.
            if(ItemService!= null)
            {
                ItemService.CreateNewItem();
                ItemService.OnAfterSaveMethod = OnAfterItemServiceSave;
                ItemService.Client.OpenWindow(ItemService,true);
            }
        }

        public void OnAfterItemServiceSave()
        {
            // Nothing happens unless the service returned an object. The selector's items are
            // replaced by a one-item list holding it before it becomes SelectedItem, so the new
            // item is the only row the popup shows.
            if(ItemService.FormReturnObject != null)
            {
                ItemsSelector.ItemsSource = new List<object>() {ItemService.FormReturnObject};
                SelectedItem = ItemService.FormReturnObject;
            }
        }

        /// <summary>
        ///     Determines whether Popup is visible or not
        /// </summary>
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        /// <summary>
        /// Set while OnDropDownOpenChanged edits the grid's selection by code, so
        /// DataGrid_SelectionChanged does not copy those edits back into SelectedItems.
        /// </summary>
        private bool selectedItemsLoading = false;

        private static void OnDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Acts only when the drop-down goes from closed to open; closing does nothing here.
            if (e.NewValue is bool && (bool)e.NewValue && e.OldValue is bool && !(bool)e.OldValue)
            {
                var control = (AutoCompleteTextBox)d;
                // A new search runs on every opening, with the current Filter, which is null right
                // after a commit.
                control.FilterItems();
                if (!control.MulptipleSelectMode)
                {
                    // In single mode the popup highlights the committed item. A synchronous search
                    // has already put the first row in place through DisplaySuggestions, so this
                    // overrides it when there is a selection.
                    if (control.SelectedItem != null)
                        control.ItemsSelector.SelectedItem = control.SelectedItem;
                    control.SetTextSelection();
                    control.ScrollToSelectedItem();
                }
                else
                {
                    if (control.SelectedItems != null)
                    {
                        // Grid rows to drop are gathered first and removed in a second loop, since
                        // removing from the grid's SelectedItems while enumerating it would break
                        // the enumeration.
                        List<object> itemsToUnselected = new List<object>();
                        bool actionDone = false;
                        try
                        {
                            control.selectedItemsLoading = true;
                            foreach (object item in control.DataGrid.SelectedItems)
                            {
                                if (!control.SelectedItems.Contains(item))
                                {
                                    itemsToUnselected.Add(item);
                                    actionDone = true;
                                }
                            }
                            foreach (var item in itemsToUnselected)
                            {
                                control.DataGrid.SelectedItems.Remove(item);
                            }
                            // Then each item of SelectedItems not yet selected in the grid is
                            // added, so after both loops the grid's selection mirrors
                            // SelectedItems.
                            foreach (object item in control.SelectedItems)
                            {
                                if (!control.DataGrid.SelectedItems.Contains(item))
                                {
                                    control.DataGrid.SelectedItems.Add(item);
                                    actionDone = true;
                                }
                            }

                            // The text is re-rendered only if either loop changed the grid's
                            // selection.
                            if (actionDone)
                            {
                                control.SetDisplayText(control.SelectedItems);

                            }
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            control.selectedItemsLoading = false;
                        }

                    }
                }
                // Focus returns to the editor in both modes, so typing can continue after the
                // popup opens.
                control.Editor?.Focus();
            }
        }

        /// <summary>
        ///     Determines whether Loading is visible or not
        /// </summary>
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        /// <summary>
        ///     Determines whether editing is allowed or not
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        ///     Enables or disables the Clear Button to clear the value of SelectedItem
        /// </summary>
        public bool ClearButton
        {
            get { return (bool)GetValue(ClearButtonProperty); }
            set { SetValue(ClearButtonProperty, value); }
        }

        /// <summary>
        ///     Determines whether all Text in editor has been selected when SelectedItem is set
        /// </summary>
        public bool SelectAllDisplayText
        {
            get { return (bool)GetValue(SelectAllDisplayTextProperty); }
            set { SetValue(SelectAllDisplayTextProperty, value); }
        }

        /// <summary>
        ///     Adapter for selections from popup
        /// </summary>
        public Selector ItemsSelector { get; set; }

        public ListBox ListBox { get; set; }
        public DataGrid DataGrid { get; set; }

        /// <summary>
        /// Button to Open Popup
        /// </summary>
        public Button PopupButton { get; set; }

        /// <summary>
        /// ItemTemplate For the List Part of PopupTemplate
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplateSelector ItemTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); }
            set { SetValue(ItemTemplateSelectorProperty, value); }
        }

        public object LoadingContent
        {
            get { return GetValue(LoadingContentProperty); }
            set { SetValue(LoadingContentProperty, value); }
        }

        public Popup Popup { get; set; }

        public ERP.Service.Framework.EntityListSearchModel Provider
        {
            get { return (ERP.Service.Framework.EntityListSearchModel)GetValue(ProviderProperty); }
            set { SetValue(ProviderProperty, value); }
        }
        
        public Object SelectedItem
        {
            // Changing it runs OnSelectedItemChanged; OnSelectionAdapterCommit sets it from the
            // popup and copies it to Provider.SelectedItem.
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string Text
        {
            // Mirror of the editor's text, written on every TextChanged; setting it from outside
            // has no callback and does not change the editor, EditorText does that.
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool AsyncSearch
        {
            get { return (bool)GetValue(AsyncSearchProperty); }
            set { SetValue(AsyncSearchProperty, value); }
        }

        public string Watermark
        {
            get { return (string)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        public string EditorText
        {
            get { return (string)GetValue(EditorTextProperty); }
            set { SetValue(EditorTextProperty, value); }
        }

        public static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AutoCompleteTextBox act = null;
            act = d as AutoCompleteTextBox;
            if (act != null)
            {
                // Does nothing before OnApplyTemplate has found the editor; OnApplyTemplate then
                // renders whatever SelectedItem holds by then. The visibility notifications are
                // skipped in that phase too.
                if (act.Editor != null)
                {
                    act.SetDisplayText(e.NewValue);
                    act.OnPropertyChanged(nameof(ClearSelectionVisibility));
                    act.OnPropertyChanged(nameof(AddNewItemVisibility));
                }
            }
        }

        public static void OnDisplayTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AutoCompleteTextBox act = null;
            act = d as AutoCompleteTextBox;
            if (act != null)
            {
                if (act.Editor != null)
                {
                    // Writing Editor.Text raises Editor_TextChanged, so text pushed this way
                    // updates Text and, if it differs from Filter and DisplayText, becomes a new
                    // search.
                    act.Editor.Text = e.NewValue?.ToString();
                }
            }
        }

        private void ScrollToSelectedItem()
        {
            // ListBox and DataGrid are used directly, so this scrolls only when ItemsSelector is
            // one of those two parts.
            if (ItemsSelector.SelectedItem != null)
            {
                if (ItemsSelector is ListBox)
                    ListBox.ScrollIntoView(ListBox.SelectedItem);
                else if (ItemsSelector is DataGrid)
                    DataGrid.ScrollIntoView(DataGrid.SelectedItem);
            }
        }

        public override void BeginInit()
        {
            // The registered default is null. The XAML loader calls BeginInit before it sets
            // properties, so each instance gets its own empty collection before columns from
            // markup are added to it.
            PopupColumns = new ObservableCollection<DataGridColumn>();
            base.BeginInit();
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Editor = Template.FindName(PartEditor, this) as TextBox;
            Popup = Template.FindName(PartPopup, this) as Popup;
            // PART_Selector is looked up as a ListBox; a part of another Selector type leaves
            // ListBox null.
            ListBox = Template.FindName(PartSelector, this) as ListBox;
            PopupButton = Template.FindName(PartOpenPopup, this) as Button;
            DataGrid = Template.FindName(PartDataGrid, this) as DataGrid;
            if (PopupButton != null)
            {
                // The button flips IsDropDownOpen; an opening then runs OnDropDownOpenChanged.
                PopupButton.Click += (s, e) => IsDropDownOpen = !IsDropDownOpen;
            }
            if (Editor != null)
            {
                // The current selection is rendered as soon as the editor exists, since changes
                // made before the template was applied were skipped.
                if (MulptipleSelectMode)
                {
                    SetDisplayText(SelectedItems);
                }
                else
                {
                    SetDisplayText(SelectedItem);
                }
                Editor.PreviewKeyDown += OnEditorKeyDown;
                Editor.TextChanged += Editor_TextChanged;
                Editor.LostFocus += OnEditorLostFocus;
                // Focus given to the control goes on to the editor.
                GotFocus -= AutoCompleteTextBox_GotFocus;
                // The handler is removed just before it is added, so a repeated template
                // application leaves one subscription.
                GotFocus += AutoCompleteTextBox_GotFocus;

                // Records the editor as the focused element for this control, and moves focus to
                // it now if the control itself is focused.
                FocusManager.SetFocusedElement(this, Editor);
                if (IsFocused)
                    Editor.Focus();
            }
            if (Popup != null)
            {
                // With StaysOpen false the popup closes itself when the mouse is pressed outside
                // it.
                Popup.StaysOpen = false;
                Popup.Opened += OnPopupOpened;
                Popup.Closed += OnPopupClosed;
            }
            if (SelectorIsGrid)
            {
                if (DataGrid != null)
                {
                    if (MulptipleSelectMode)
                    {
                        // Extended selection lets rows be added with Ctrl and Shift, and visible
                        // row headers give each row a place to click. Only this mode subscribes
                        // DataGrid_SelectionChanged.
                        DataGrid.SelectionMode = DataGridSelectionMode.Extended;
                        DataGrid.HeadersVisibility = DataGridHeadersVisibility.All;
                        DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                    }
                    foreach (DataGridColumn column in PopupColumns)
                    {
                        DataGrid.Columns.Add(column);
                    }
                    // ListBox is collapsed here as well, so this branch needs both the grid and
                    // the list parts.
                    ListBox.Visibility = Visibility.Collapsed;
                    ItemsSelector = DataGrid;
                }
            }
            else
            {
                if (DataGrid != null)
                    DataGrid.Visibility = Visibility.Collapsed;
                ItemsSelector = ListBox;
            }
            if (ItemsSelector != null)
            {
                // Clicks are read in the Preview phase, before the selector handles them, in
                // ItemsSelector_PreviewMouseDown.
                ItemsSelector.PreviewMouseDown += ItemsSelector_PreviewMouseDown;
            }
        }
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Grid selection changes made by OnDropDownOpenChanged are skipped here; only the
            // user's clicks are copied.
            if (selectedItemsLoading)
                return;

            if (e.AddedItems != null)
            {
                // Rows the user selected are added to SelectedItems and deselected rows are
                // removed, then the joined text is rendered again. SelectedItems must be non-null
                // and writable by this point.
                foreach (var item in e.AddedItems)
                {
                    SelectedItems.Add(item);
                }
            }
            if (e.RemovedItems != null)
            {
                foreach (var item in e.RemovedItems)
                {
                    SelectedItems.Remove(item);
                }
            }

            SetDisplayText(SelectedItems);
        }

        private void ItemsSelector_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is taken as the row's item; a click whose element
            // has no DataContext, or one that is not among the selector's items, is ignored.
            var dataContext = (e.OriginalSource as FrameworkElement)?.DataContext;
            if (dataContext == null)
                return;

            if (!ItemsSelector.Items.Contains(dataContext))
                return;

            // In single mode the item is selected here, because the selector has not processed the
            // click yet, and the commit then takes it. In multiple mode the commit only clears
            // Filter and the grid's own selection handling does the rest.
            if (!MulptipleSelectMode)
                ItemsSelector.SelectedItem = dataContext;
            OnSelectionAdapterCommit();
        }

        private void AutoCompleteTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (Editor != null)
                Editor.Focus();
        }
        /// <summary>
        /// Renders an item, or in multiple mode a list, into the editor. It writes DisplayText
        /// before Editor.Text, so the TextChanged raised by that write sees the two equal and
        /// starts no search.
        /// </summary>
        private void SetDisplayText(object dataItem)
        {
            if (Editor == null)
                return;
            if (dataItem == null)
            {
                // With nothing to show, the typed Filter goes back into the editor; this is how
                // stepping past the ends of the list restores what the user typed.
                Editor.Text = Filter;
                DisplayText = null;
                SetTextSelection();
                return;
            }
            if (BindingEvaluator == null)
            {
                // No DisplayMember means no evaluator, so any non-null item shows as empty text.
                Editor.Text = string.Empty;
                DisplayText = null;
                SetTextSelection();
                return;
            }

            if (MulptipleSelectMode)
            {
                if (dataItem != null)
                {
                    
                    // Each item's evaluated text is joined with commas and no spaces: items
                    // evaluating to "Red" and "Blue" give "Red,Blue", and an empty list gives an
                    // empty string. A value that is not an IList leaves DisplayText as it was.
                    if (dataItem is IList selectedItems)
                    {
                        StringBuilder bf = new StringBuilder();
                        foreach (var item in selectedItems)
                        {
                            if (bf.Length>0)
                            {
                                bf.Append(",");
                            }
                            bf.Append(BindingEvaluator.Evaluate(item));
                        }
                        DisplayText = bf.ToString();
                    }
                }
            }
            else
            {
                DisplayText = BindingEvaluator.Evaluate(dataItem);
            }
            Editor.Text = DisplayText;
            SetTextSelection();
        }

        private void SetTextSelection()
        {
            // Only non-empty text gets a selection. By default the caret goes to the end with
            // nothing selected.
            if (Editor.Text?.Length > 0)
            {
                var selectionStart = Editor.Text.Length;
                var selectionLength = 0;
                if (IsDropDownOpen && !MulptipleSelectMode)
                {
                    // While the single-select popup is open, the part after the typed Filter is
                    // selected so further typing replaces it: with Filter "ab" and text "Cabin",
                    // IndexOf gives 1, the selection starts at 3 and is 2 long, covering "in". If
                    // Filter is not found or is null, all text is selected. The match is
                    // case-sensitive.
                    var filterIndex = Filter != null ? Editor.Text.IndexOf(Filter) : -1;
                    if (filterIndex > -1)
                    {
                        selectionStart = filterIndex + Filter.Length;
                        selectionLength = Editor.Text.Length - filterIndex - Filter.Length;
                    }
                    else
                    {
                        selectionStart = 0;
                        selectionLength = Editor.Text.Length;
                    }
                }
                // SelectAllDisplayText overrides the above whenever a single item is selected,
                // selecting the whole text.
                if (!MulptipleSelectMode && SelectAllDisplayText && SelectedItem != null)
                {
                    selectionStart = 0;
                    selectionLength = Editor.Text.Length;
                }
                Editor.SelectionStart = selectionStart;
                Editor.SelectionLength = selectionLength;
            }
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text follows every edit, including text the control writes itself.
            Text = Editor.Text;
            // A new search starts only when the text is non-empty and matches neither Filter nor
            // DisplayText, or when it was emptied while Filter still held something. Text the
            // control writes from Filter or DisplayText equals one of them, so a non-empty value
            // of that kind fails the first test.
            if ((!string.IsNullOrEmpty(Editor.Text) && Filter != Editor.Text && DisplayText != Editor.Text)
                || (string.IsNullOrEmpty(Editor.Text) && !string.IsNullOrEmpty(Filter)))
            {
                // The length is taken before Filter is overwritten so the jump in length can be
                // measured below.
                var caretIndex = Editor.Text.Length;
                var prevFilterLength = Filter != null ? Filter.Length : 0;
                Filter = Editor.Text;

                DateTime editorChangeTime = DateTime.Now;
                if (!IsDropDownOpen)
                {
                    // With the drop-down closed, an edit more than 50 ms after the previous
                    // recorded edit opens it, and the opening runs the search. The first edit has
                    // no previous time and cannot open it this way.
                    if (lastEditorChanged.HasValue)
                    {
                        if (editorChangeTime.Subtract(lastEditorChanged.Value).TotalMilliseconds > 50)
                        {
                            IsDropDownOpen = true;
                        }
                    }
                    if (!IsDropDownOpen)
                    {
                        // An edit that lengthens the text by two or more characters also opens it:
                        // pasting "abc" into an empty box gives 3 - 1 > 0. Typing one character
                        // gives caretIndex - 1 equal to the old length and does not.
                        if(caretIndex - 1 > prevFilterLength)
                        {
                            IsDropDownOpen = true;
                        }
                    }
                    // The time is recorded on every counted edit, so edits that keep arriving
                    // within 50 ms of each other do not open the drop-down by timing.
                    lastEditorChanged = editorChangeTime;
                }
                else
                {
                    // Once open, each new Filter is searched at once.
                    lastEditorChanged = editorChangeTime;
                    FilterItems();
                }
            }
        }

        private DateTime? lastEditorChanged = null;

        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {

            if (IsDropDownOpen)
                HandleKeyDown(e);
            else
            {
                // With the popup closed, Up or Down opens it; any other key writes false, which
                // leaves it closed.
                IsDropDownOpen = (e.Key == Key.Down || e.Key == Key.Up);

                // Return with no selection and some typed text appends a newline to Filter and
                // searches with it. The drop-down stays closed, so DisplaySuggestions shows
                // nothing and only Provider receives the text.
                if (e.Key == Key.Return && SelectedItem == null && !string.IsNullOrEmpty(Filter))
                {
                    Filter += "\n";
                    FilterItems();
                }
            }
        }

        /// <summary>
        /// Up and Down move the highlight, Escape restores the committed text and closes, Return
        /// and Tab commit. Each of these is marked Handled in the editor's PreviewKeyDown, so the
        /// editor does not act on it as well; other keys pass through.
        /// </summary>
        private void HandleKeyDown(KeyEventArgs key)
        {
            switch (key.Key)
            {
                case Key.Up:
                    DecrementSelection();
                    key.Handled = true;
                    break;
                case Key.Escape:
                    OnSelectionAdapterCancel();
                    key.Handled = true;
                    break;
                case Key.Down:
                    IncrementSelection();
                    key.Handled = true;
                    break;
                case Key.Return:
                    OnSelectionAdapterCommit();
                    key.Handled = true;
                    break;
                case Key.Tab:
                    OnSelectionAdapterCommit();
                    key.Handled = true;
                    break;
            }
        }

        private void DecrementSelection()
        {
            if (MulptipleSelectMode)
                return;

            // Moving up from no highlight (-1) wraps to the last row, and moving up from row 0
            // gives -1: with three rows the order is -1, 2, 1, 0, -1. Ignored in multiple mode.
            if (ItemsSelector.SelectedIndex == -1)
                ItemsSelector.SelectedIndex = ItemsSelector.Items.Count - 1;
            else
                ItemsSelector.SelectedIndex--;
            OnSelectionAdapterSelectionChanged();
        }

        private void IncrementSelection()
        {
            if (MulptipleSelectMode)
                return;

            // Moving down from the last row goes back to -1 and from -1 to row 0, so with three
            // rows the order is -1, 0, 1, 2, -1. With no rows the index stays -1.
            if (ItemsSelector.SelectedIndex == ItemsSelector.Items.Count - 1)
                ItemsSelector.SelectedIndex = -1;
            else
                ItemsSelector.SelectedIndex++;

            OnSelectionAdapterSelectionChanged();
        }

        private void OnEditorLostFocus(object sender, RoutedEventArgs e)
        {
            // The drop-down closes only when keyboard focus has left the whole control, not when
            // it moves between its own elements.
            if (!IsKeyboardFocusWithin)
                IsDropDownOpen = false;
        }

        private void OnFetchTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped before filtering so one tick gives one search.
            FetchTimer.IsEnabled = false;
            FetchTimer.Stop();
            FilterItems();
        }

        private void FilterItems()
        {
            // No search runs without a Provider or before OnApplyTemplate has chosen
            // ItemsSelector. Both paths search with Filter.
            if (Provider == null || ItemsSelector == null)
                return;

            if (AsyncSearch )
            {
                GetSuggestionsAsync(Filter);
            }
            else
            {
                GetSuggestions(Filter);
            }
        }

        /// <summary>
        /// Fire-and-forget: FilterItems cannot wait for it, and IsLoading is the only guard against
        /// overlapping runs.
        /// </summary>
        public async void GetSuggestionsAsync(string filterText)
        {
            // A search requested while one is running is skipped. That search's results are then
            // checked against the current Filter in DisplaySuggestions, and the current Filter is
            // searched once the running search ends.
            if (IsLoading)
                return;

            Provider.SearchText = filterText;
            try
            {
                IsLoading = true;
                var suggestions = await Provider.GetItemsAsync(filterText);
                DisplaySuggestions(suggestions, filterText);
            }
            catch
            {
                // The rethrow passes exceptions on unchanged; because the method is async void,
                // one that escapes goes to the dispatcher instead of to FilterItems, and the
                // follow-up search below is then not run.
                throw;
            }
            finally
            {
                IsLoading = false;
            }
            // If Filter changed while this search ran, the newer text is searched now; a Filter
            // cleared to null in the meantime triggers nothing.
            if (Filter != null && filterText != null && Filter != filterText)
                FilterItems();
        }

        public void GetSuggestions(string filterText)
        {
            try
            {
                // IsLoading is raised and lowered within this one call; unlike the asynchronous
                // path there is no check for a search already running.
                IsLoading = true;
                Provider.SearchText = filterText;
                IEnumerable suggestions = Provider.Items;
                DisplaySuggestions(suggestions, filterText);
            }
            catch
            {
                throw;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void DisplaySuggestions(IEnumerable suggestions, string filter)
        {
            // Results for a text other than the current Filter are dropped when both are non-null:
            // a search for "ab" finishing after Filter became "abc" shows nothing. Results are
            // also ignored while the drop-down is closed.
            if (Filter != null && filter != null && Filter != filter)
                return;

            if (IsDropDownOpen)
            {
                if (MulptipleSelectMode)
                {
                    if (SelectedItems != null && suggestions != null)
                    {
                        // Selected items missing from the results are inserted at the top, walking
                        // SelectedItems backwards so they keep their order: SelectedItems [A, B]
                        // and results [C] give B, C and then A, B, C. The results must be an
                        // IList, since they are cast and changed in place.
                        for (int i = SelectedItems.Count-1; i >=0   ; i--)
                        {
                            if(!((IList)suggestions).Contains(SelectedItems[i]))
                            {
                                ((IList)suggestions).Insert(0,SelectedItems[i]);
                            }
                        }
                        // Multiple mode writes to DataGrid directly and does not close the
                        // drop-down when nothing was found.
                        DataGrid.ItemsSource = suggestions;
                    }
                }
                else
                {
                    ItemsSelector.ItemsSource = suggestions;
                    // Single mode closes the drop-down when there are no results, and otherwise
                    // highlights the first row without writing it into the editor.
                    IsDropDownOpen = ItemsSelector.HasItems;
                    if (ItemsSelector.HasItems)
                        ItemsSelector.SelectedIndex = 0;
                    // A null result also clears Filter.
                    if (suggestions == null)
                        Filter = null;
                }
            }
        }

        private void OnPopupClosed(object sender, EventArgs e)
        {
        }

        private void OnPopupOpened(object sender, EventArgs e)
        {
        }

        private void OnSelectionAdapterCancel()
        {
            // Escape puts back the text of the committed selection, dropping the highlighted
            // item's text, and closes the drop-down without changing SelectedItem.
            if (!MulptipleSelectMode)
                SetDisplayText(SelectedItem);
            else
                SetDisplayText(SelectedItems);

            IsDropDownOpen = false;
        }

        private void OnSelectionAdapterCommit()
        {
            // Filter is cleared first, in both modes, so after a commit SetDisplayText(null) shows
            // empty text and the next opening searches with null.
            Filter = null;
            if (!MulptipleSelectMode)
            {
                if (ItemsSelector.SelectedItem != null)
                {
                    // The drop-down is closed before SelectedItem is set, so the SetTextSelection
                    // run by that change sees it closed and places the caret at the end, or
                    // selects all with SelectAllDisplayText. Nothing is committed when no row is
                    // highlighted.
                    IsDropDownOpen = false;
                    SelectedItem = ItemsSelector.SelectedItem;
                    if (Provider != null)
                        Provider.SelectedItem = ItemsSelector.SelectedItem;
                }
            }
        }

        private void OnSelectionAdapterSelectionChanged()
        {
            // Shows the highlighted item's text, or Filter again at -1, without committing it.
            SetDisplayText(ItemsSelector.SelectedItem);
            ScrollToSelectedItem();
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            // In this class it is raised only for the computed visibility properties; dependency
            // properties notify bindings on their own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Service of creating new item in combobox
        /// </summary>
        public ERP.Service.Framework.IEntityService ItemService
        {
            get { return (ERP.Service.Framework.IEntityService)GetValue(ItemServiceProperty); }
            set { SetValue(ItemServiceProperty, value); }
        }

        private static void OnItemServiceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A new or removed service changes whether the add-new button shows.
            AutoCompleteTextBox act = (AutoCompleteTextBox)d;
            act.OnPropertyChanged(nameof(AddNewItemVisibility));
        }
    }
}
