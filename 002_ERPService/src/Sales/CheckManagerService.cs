/*
 * Drives the table-service screen, where a user picks a hall (section), then a table, then opens
 * or reuses that table's active order and adds products by category. Sections, categories, orders
 * and the per-hall table lists are loaded lazily and cached in fields. Links is the navigation
 * trail: each step appends a LinkItem whose Index is its position, and ShowContent runs the
 * clicked item's Action and drops every later item. The IsVisible properties are computed, so
 * their change notices come from the selection setters.
 */
namespace ERP.Service.Sales
{
    using ERP.Model.Catalog;
    using ERP.Model.Framework;
    using ERP.Model.Sales;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    using System.Collections.ObjectModel;
    [Authentication(AvailablePackages = "BD_D")]
    public class CheckManagerService : ServiceBase
    {
        #region Permissions
        [Permission(AvailablePackages = "BD_D")]
        public bool Enabled { get { return ActionAllowed("Enabled"); } }
        #endregion

        #region Properties
        private DataList<DomainSection> _sections;
        public DataList<DomainSection> Sections
        {
            get
            {
                if (_sections == null)
                {
                    _sections = DataSource.Sections.GetItems(null);
                }
                return _sections;
            }
        }

        IEnumerable<Category> _categories;
        public IEnumerable<Category> Categories
        {
            get
            {
                if (_categories == null)
                {
                    // Drops categories with an empty name and sorts by name. The stored value is a
                    // deferred LINQ query over the fetched list, so the filter and sort run again
                    // on each enumeration, but the source is fetched only once.
                    _categories = DataSource.Categories.GetItems(null).Where(c => !string.IsNullOrEmpty(c.Name)).OrderBy(c => c.Name);
                }
                return _categories;
            }
        }

        private EntityFilter<Category> _categoryFilter;

        public EntityFilter<Category> CategoryFilter
        {
            get
            {
                if (_categoryFilter == null)
                {
                    // A Like filter on the product's category code, taking the Code of the
                    // selected category with FilterBase.LikeChar appended. Its Value starts as
                    // whatever SelectedCategory is at first read, possibly null, which is why
                    // MenuItems sets it again before each query.
                    _categoryFilter = new EntityFilter<Category> { FieldName = "CategoryId.Code", ValueProperty = "Code", ValueSuffix = FilterBase.LikeChar, Value = SelectedCategory, AddFieldSplitter = true, FilterType = FilterType.Like };
                }
                return _categoryFilter;
            }
        }

        private FilterContext _menuItemFilters;

        public FilterContext MenuItemFilters
        {
            get
            {
                if (_menuItemFilters == null)
                {
                    _menuItemFilters = new FilterContext();
                    _menuItemFilters.AddFilter(CategoryFilter);
                }
                return _menuItemFilters;
            }
        }

        private DataList<Product> _menuItems;

        public DataList<Product> MenuItems
        {
            get
            {
                // Returns null while no category is chosen. The list is cached until the
                // SelectedCategory setter clears the field, so picking a new category causes one
                // fresh query on the next read.
                if (_menuItems == null && SelectedCategory != null)
                {
                    CategoryFilter.Value = SelectedCategory;
                    _menuItems = DataSource.Products.GetItems(MenuItemFilters);
                }
                return _menuItems;
            }
        }

        private Dictionary<DomainSection, List<AccountService>> _accountsBySection;

        public Dictionary<DomainSection, List<AccountService>> AccountsBySection
        {
            get
            {
                // With no argument, LoadAccounts builds the lists only on its first call, so every
                // later read just returns the dictionary.
                LoadAccounts();
                return _accountsBySection;
            }
        }

        private DomainSection _selectedSection;

        public DomainSection SelectedSection
        {
            get { return _selectedSection; }
            set { _selectedSection = value; OnPropertyChanged("SelectedSection"); OnPropertyChanged("CurrentAccounts"); OnPropertyChanged("SectionPanelIsVisible"); OnPropertyChanged("AccountsPanelIsVisible"); }
        }

        public List<AccountService> CurrentAccounts
        {
            get
            {
                // Returns null when no hall is selected; a selected hall missing from the
                // dictionary is built first, so the second check then finds it.
                if (SelectedSection != null && !AccountsBySection.ContainsKey(SelectedSection))
                {
                    // A hall made after the tables were built gets its tables when it is shown.
                    LoadAccounts(SelectedSection);
                }
                if (SelectedSection != null && AccountsBySection.ContainsKey(SelectedSection))
                {
                    return AccountsBySection[SelectedSection];
                }
                return null;
            }
        }

        private AccountService _selectedAccount;

        public AccountService SelectedAccount
        {
            get { return _selectedAccount; }
            set { _selectedAccount = value; OnPropertyChanged("SelectedAccount"); OnPropertyChanged("AccountsPanelIsVisible"); }
        }

        /// <summary>
        /// Builds one account per table in each section, numbered from 1 to TableCount, and
        /// attaches any active order whose account equals it. Runs once for all sections; a
        /// section made later is built alone when it is shown.
        /// </summary>
        public void LoadAccounts(DomainSection shown = null)
        {
            if (_accountsBySection == null || shown != null)
            {
                // Keeps an existing dictionary, so building one shown hall leaves the others in
                // place. Assigning it before the loop also matters: the Orders getter used below
                // calls LoadAccounts(), which now sees a non-null dictionary and returns at once
                // instead of starting the build again.
                _accountsBySection = _accountsBySection ?? new Dictionary<DomainSection, List<AccountService>>();
                foreach (var section in shown != null ? new List<DomainSection> { shown } : Sections.ToList())
                {
                    // Replaces the hall's list, so calling with a hall already present rebuilds
                    // its tables from scratch.
                    _accountsBySection[section] = new List<AccountService>();
                    for (int i = 0; i < section.TableCount; i++)
                    {
                        // Tables are numbered from one: a hall with TableCount 3 gets tables 1, 2
                        // and 3, and a count of zero or less gives an empty list.
                        var account = new Account { Section = section, DomainSectionId = section.Id, TableNo = i + 1 };
                        var accountService = Client.GetService<AccountService>();
                        accountService.Account = account;
                        // The Account here is a new object, so matching an order to it depends on
                        // Account.Equals; tables without an active order get null.
                        accountService.CurrentOrder = Orders.FirstOrDefault(o => o.Status == OrderStatus.Active && o.Account != null && o.Account.Equals(accountService.Account));
                        _accountsBySection[section].Add(accountService);
                    }
                }
            }
        }

        public bool AccountsPanelIsVisible
        {
            // Tables show only after a hall is chosen and before a table is; choosing a table
            // hands over to the order panel.
            get { return SelectedAccount == null && SelectedSection != null; }
        }

        public bool SectionPanelIsVisible
        {
            get { return SelectedSection == null; }
        }

        public bool OrderPanelIsVisible
        {
            get { return SelectedOrder != null; }
        }

        public bool CategoriesPanelIsVisible
        {
            // Categories and products share the order area: with an order open, no category shows
            // the category list and a chosen category shows its products.
            get { return OrderPanelIsVisible && SelectedCategory == null; }
        }

        public bool ProductsPanelIsVisible
        {
            get { return OrderPanelIsVisible && SelectedCategory != null; }
        }
        private List<CheckOrderService> _orders;
        public List<CheckOrderService> Orders
        {
            get
            {
                if (_orders == null)
                {
                    // Orders are loaded once, only the open ones.
                    LoadAccounts();
                    FilterContext filter = new FilterContext();
                    filter.AddFilter(new EnumFilter<OrderStatus> { FieldName = "Status", Value = OrderStatus.Active, FilterType = FilterType.Equal });
                    var items = DataSource.CheckOrders.GetItems(filter);
                    _orders = new List<CheckOrderService>();
                    // A null result leaves an empty list, so callers can still enumerate it and
                    // add to it.
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var model = Client.GetService<CheckOrderService>();
                            model.EditItem(item);
                            _orders.Add(model);
                        }
                    }
                }
                return _orders;
            }
        }

        ObservableCollection<LinkItem> _links;
        public ObservableCollection<LinkItem> Links
        {
            get
            {
                if (_links == null)
                {
                    _links = new ObservableCollection<LinkItem>();
                    // The field is already set, so going through Links here does not recurse. This
                    // root entry has Index 0 and ShowSections as its action, so clicking it clears
                    // every selection.
                    Links.Add(new LinkItem { Manager = this, Service = this, Action = ShowSections, Index = _links.Count, LinkName = "Salonlar" });
                }
                return _links;
            }
        }

        private CheckOrderService _selectedOrder;
        public CheckOrderService SelectedOrder
        {
            get { return _selectedOrder; }
            set
            {
                _selectedOrder = value;
                if (SelectedOrder != null)
                {
                    SelectedOrder.Manager = this;
                }
                OnPropertyChanged("SelectedOrder");
                OnPropertyChanged("OrderPanelIsVisible");
                OnPropertyChanged("CategoriesPanelIsVisible");
                OnPropertyChanged("ProductsPanelIsVisible");
            }
        }

        private Category _selectedCategory;

        public Category SelectedCategory
        {
            get { return _selectedCategory; }
            // Clearing _menuItems makes the next MenuItems read query the newly chosen category.
            set { _selectedCategory = value; _menuItems = null; OnPropertyChanged("SelectedCategory"); OnPropertyChanged("CategoriesPanelIsVisible"); OnPropertyChanged("ProductsPanelIsVisible"); OnPropertyChanged("MenuItems"); }
        }

        #endregion

        #region Commands
        private ICommand _selectSectionCommand;
        public ICommand SelectSectionCommand
        {
            get
            {
                if (_selectSectionCommand == null)
                {
                    _selectSectionCommand = new RelayCommand(p =>
                    {
                        SelectedSection = (DomainSection)p;
                        // Index is taken from the count before the add, so it equals the entry's
                        // position; with only the root link present, the hall link gets Index 1.
                        // Its ShowAccount action later returns to this hall's table list.
                        Links.Add(new LinkItem { Manager = this, Service = this, Action = ShowAccount, Index = _links.Count, LinkName = SelectedSection.Name });
                    });
                }
                return _selectSectionCommand;
            }
        }
        private ICommand _manageOrderCommand;
        public ICommand ManageOrderCommand
        {
            get
            {
                if (_manageOrderCommand == null)
                {
                    _manageOrderCommand = new RelayCommand(p =>
                    {
                        ManageOrder((AccountService)p, true);
                    });
                }
                return _manageOrderCommand;
            }
        }
        private ICommand _selectCategoryCommand;
        public ICommand SelectCategoryCommand
        {
            get
            {
                if (_selectCategoryCommand == null)
                {
                    _selectCategoryCommand = new RelayCommand(p =>
                    {
                        SelectedCategory = (Category)p;
                        // This entry has no Action, so clicking it only trims the links after it
                        // and leaves the category chosen.
                        Links.Add(new LinkItem { Manager = this, Service = this, Index = _links.Count, LinkName = SelectedCategory.Name });
                    });
                }
                return _selectCategoryCommand;
            }
        }
        private ICommand _selectMenuItemCommand;
        public ICommand SelectMenuItemCommand
        {
            get
            {
                if (_selectMenuItemCommand == null)
                {
                    _selectMenuItemCommand = new RelayCommand(p =>
                    {
                        // Products are ignored until an order is open; the order builds an item
                        // service for the product, which is then opened in a window.
                        if (SelectedOrder != null)
                        {
                            var serviceItem = SelectedOrder.GetItemService((Product)p);
                            Client.OpenWindow(serviceItem, true);
                        }
                    });
                }
                return _selectMenuItemCommand;
            }
        }
        private ICommand _linkCommand;
        public ICommand LinkCommand
        {
            get
            {
                if (_linkCommand == null)
                {
                    _linkCommand = new RelayCommand(p =>
                    {
                        ShowContent((LinkItem)p);
                    });
                }
                return _linkCommand;
            }
        }
        #endregion

        #region Functions
        public void ShowContent(LinkItem linkItem)
        {
            // Runs the clicked entry's reset first, then trims the trail. With four links (Index 0
            // to 3), clicking Index 1 runs ShowAccount and removes the entries at 2 and 3, leaving
            // two. The trimming depends on each Index matching its position in Links.
            if (linkItem.Action != null)
            {
                linkItem.Action(linkItem);
            }
            while (Links.Count > linkItem.Index + 1)
            {
                Links.RemoveAt(linkItem.Index + 1);
            }
        }

        private void ShowSections(LinkItem linkItem)
        {
            // Going back to the hall list clears every deeper selection, and each setter raises
            // its own visibility notices.
            SelectedSection = null;
            SelectedAccount = null;
            SelectedOrder = null;
            SelectedCategory = null;
        }

        private void ShowAccount(LinkItem linkItem)
        {
            // Keeps the hall and clears the table, order and category, so that hall's tables show
            // again.
            SelectedAccount = null;
            SelectedOrder = null;
            SelectedCategory = null;
        }



        private void ShowCategories(LinkItem linkItem)
        {
            SelectedCategory = null;
        }

        public void ManageOrder(AccountService account, bool addLink = true)
        {
            // A null account reuses the currently selected table, and nothing happens if none is
            // selected.
            if (account != null)
            {
                SelectedAccount = account;
            }
            if (SelectedAccount == null)
            {
                return;
            }
            // A table without an order first looks in Orders for an active one matched through
            // Account.Equals; only if none exists is a new order created and added to Orders, so
            // later look-ups find it.
            if (SelectedAccount.CurrentOrder == null)
            {
                var order = Orders.FirstOrDefault(o => o.Status == OrderStatus.Active && o.Account != null && o.Account.Equals(SelectedAccount.Account));
                if (order != null)
                {
                    SelectedAccount.CurrentOrder = order;
                }
                else
                {
                    order = Client.GetService<CheckOrderService>();
                    order.CreateNewItem();
                    SelectedAccount.CurrentOrder = order;
                    Orders.Add(order);
                }
            }
            SelectedOrder = SelectedAccount.CurrentOrder;
            if (addLink)
            {
                // The order's trail entry carries ShowCategories, so clicking it goes back to that
                // order's category list; it is labeled with the table's Description.
                Links.Add(new LinkItem { Service = SelectedOrder, Action = ShowCategories, Index = _links.Count, LinkName = SelectedAccount.Description });
            }
        }
        #endregion
    }

    /// <summary>
    /// One entry in the navigation trail. Index must equal the entry's position in Links, since
    /// ShowContent removes everything after that position, and Action, when set, resets the
    /// selections for that level.
    /// </summary>
    public class LinkItem
    {
        public CheckManagerService Manager { get; set; }

        public ServiceBase Service { get; set; }

        public Action<LinkItem> Action { get; set; }

        public int Index { get; set; }

        public string LinkName { get; set; }
    }
}
