/*
 * Connects the ERP services to WPF pages, detail windows, a bill printing template and the main
 * menu of the shell. Menu links and commands open section pages through GetPage. Detail windows
 * are created per service instance and registered under that service's Id. Six section services
 * are fetched from the Client on first use and cached in fields, and ResetDataSource refreshes
 * only the ones already fetched. GenerateMainWindow opens the main page before it builds the
 * window, which is bound to this container.
 */
using ERP.Service.Framework;
using System;
using System.Collections.Generic;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.UI.Framework.Containers
{
    public class BasicServiceContainer : ContainerBase
    {
        /// <summary>
        /// Backing fields for the section service properties below; each stays null until its
        /// property is first read, and ResetDataSource relies on that null to skip services never
        /// fetched.
        /// </summary>
        private ERP.Service.Catalog.DomainConfigurationService _domainConfigurationService;
        private ERP.Service.Sales.CheckManagerService _checkManagerService;
        private ERP.Service.Raports.DomainRaportService _domainRaportService;
        private ERP.Service.Purchasing.PurchasingService _purchasingService;
        private ERP.Service.Stock.StockService _stockService;
        private ERP.Service.Finance.FinanceService _financeService;

        /// <summary>
        /// Caches for the Open…Command properties, each built on first read and then reused, so
        /// bindings always get the same command instance.
        /// </summary>
        private ICommand _openMainCommand;
        private ICommand _openDomainConfigurationCommand;
        private ICommand _openSalesCommand;
        private ICommand _openPurchasingCommand;
        private ICommand _openStockCommand;
        private ICommand _openRaportsCommand;

        public BasicServiceContainer(ClientManager client):base(client)
        {
        }

        public override string ProductName => "adisyon";

        /// <summary>
        /// Only a CheckOrder gets a printing template; every other service type returns null, so
        /// callers must handle a missing template.
        /// </summary>
        public override ContentControl GetPrintingControl(Type serviceType, PrintingType printingType)
        {
            switch (serviceType)
            {
                case Type _ when serviceType == typeof(Model.Sales.CheckOrder):
                    // The configured width is in centimetres and WPF measures in 1/96 inch units,
                    // so it is scaled by 96 / 2.54; a width of 8 gives 8 * 96 / 2.54 ≈ 302.4
                    // units.
                    var printingTemplate = new Printing.CheckOrderPrintingTemplate()
                    {
                        Width = (double)Client.ConfigurationService.BillConfiguration.InfoBillWidth * 96.0 / 2.54
                    };

                    // A zero or negative margin leaves the template's default padding untouched
                    // instead of applying an empty or negative Thickness.
                    if (Client.ConfigurationService.BillConfiguration.InfoBillMargin > decimal.Zero)
                    {
                        double infoMargin = (double)Client.ConfigurationService.BillConfiguration.InfoBillMargin * 96.0 / 2.54;
                        // The converted margin goes on the left and right only; top and bottom
                        // stay 0.
                        printingTemplate.Padding = new System.Windows.Thickness(infoMargin, 0d, infoMargin, 0d);
                    }
                    return printingTemplate;
            }

            return null;
        }

        /// <summary>
        /// Maps the report services whose details the home page opens to their report pages; any
        /// other service type gets null.
        /// </summary>
        public override Type GetPageTypeByServiceType(Type serviceType)
        {
            // Matching uses exact type equality, not an is pattern, so a subclass of one of these
            // report services falls through and gets null.
            switch (serviceType)
            {
                case Type _ when serviceType == typeof(ERP.Service.Raports.GeneralStockReportService):
                    return typeof(ERP.UI.Raports.GeneralStockReport);
                case Type _ when serviceType == typeof(ERP.Service.Raports.ExpirationDateReportService):
                    return typeof(ERP.UI.Raports.ExpirationDateReport);
                case Type _ when serviceType == typeof(ERP.Service.Raports.CreditDebitReportService):
                    return typeof(ERP.UI.Raports.CreditDebitReport);
            }
            return null;
        }

        protected override ServiceBase GetServiceByPage(Type pageType)
        {
            // Each case matches only the exact page type and calls Client.GetService directly,
            // bypassing the cached service properties of this class; the main page is paired with
            // ReportService, which has no cached field here.
            switch (pageType)
            {
                case Type _ when pageType == typeof(Catalog.DomainConfiguration):
                    return Client.GetService<ERP.Service.Catalog.DomainConfigurationService>();
                case Type _ when pageType == typeof(ERP.UI.BD_D_MainPage):
                    return Client.GetService<ERP.Service.Raports.ReportService>();
                case Type _ when pageType == typeof(ERP.UI.Sales.CheckManager):
                    return Client.GetService<ERP.Service.Sales.CheckManagerService>();
                case Type _ when pageType == typeof(ERP.UI.Purchasing.Purchasing):
                    return Client.GetService<ERP.Service.Purchasing.PurchasingService>();
                case Type _ when pageType == typeof(ERP.UI.Stock.Stock):
                    return Client.GetService<ERP.Service.Stock.StockService>();
                case Type _ when pageType == typeof(ERP.UI.Raports.DomainRaport):
                    return Client.GetService<ERP.Service.Raports.DomainRaportService>();
            }
            return null;
        }

        /// <summary>
        /// A null service returns null without side effects, and so does a service type that has no
        /// case below.
        /// </summary>
        public override ContentControl GetWindow(IServiceBase service)
        {
            ContentControl control = null;
            if (service != null)
            {
                // Type patterns also match derived types and the first matching case wins, so a
                // derived service's case must stay above any case for its base type.
                switch (service)
                {
                    //Catalog
                    case Service.Catalog.MenuItemService _:
                        control = new UI.Catalog.MenuItem();
                        break;
                    case Service.Catalog.CategoryService _:
                        control = new UI.Catalog.Category();
                        break;
                    case Service.Catalog.DomainSectionService _:
                        control = new UI.Catalog.DomainSection();
                        break;
                    case Service.Catalog.QuantityTypeService _:
                        control = new UI.Catalog.QuantityType();
                        break;
                    case Service.Catalog.OptionTitleService _:
                        control = new UI.Catalog.OptionTitle();
                        break;

                    //Sales
                    case Service.Sales.CheckManagerService _:
                        control = new UI.Sales.CheckManager();
                        break;
                    case Service.Sales.CheckOrderItemService _:
                        control = new UI.Sales.CheckOrderItem();
                        break;
                    case Service.Sales.CheckOrderService _:
                        control = new UI.Sales.CheckOrder();
                        break;
                    case Service.Sales.PaymentService _:
                        control = new UI.Sales.SalesPayment();
                        break;

                    //Purchasing
                    case Service.Purchasing.PurchasingOrderService _:
                        control = new UI.Purchasing.PurchasingOrder();
                        break;
                    case Service.Purchasing.CanceledOrderService _:
                        control = new UI.Purchasing.PurchasingReturn();
                        break;
                    case Service.Purchasing.PurchasingPaymentService _:
                        control = new UI.Purchasing.PurchasingPayment();
                        break;
                    case Service.Purchasing.FirmService _:
                        control = new UI.Purchasing.Firm();
                        break;

                    //Stock
                    case Service.Stock.InventoryCheckService _:
                        control = new UI.Stock.InventoryCheck();
                        break;
                    case Service.Stock.StockSchemeService _:
                        control = new UI.Stock.StockScheme();
                        break;
                    case Service.Stock.StockTransferService _:
                        control = new UI.Stock.StockTransfer();
                        break;
                    case Service.Stock.InventoryCheckUploadService _:
                        control = new UI.Stock.InventoryCheckUpload();
                        break;

                    //Finance
                    case Service.Finance.BasicDebitAccountService _:
                        control = new UI.Finance.BasicDebitAccount();
                        break;

                    //Authentication
                    case Service.Authentication.UserService _:
                        control = new UI.Authentication.User();
                        break;
                    case Service.Authentication.RoleService _:
                        control = new UI.Authentication.Role();
                        break;
                }

                // DataContext is set before AddControl, so the control is registered already bound
                // to its service. It is registered under service.Id. A service without a view
                // returns null and registers nothing.
                if (control != null)
                {
                    control.DataContext = service;
                    this.AddControl(service.Id, control);
                }
            }

            return control;
        }

        /// <summary>
        /// Links are returned in the order they are added. Each action opens its section page with
        /// that section's service and then marks the clicked link as selected.
        /// </summary>
        protected override List<MenuLinkItem> LoadMenuLinks()
        {
            var menuLinks = new List<MenuLinkItem>();
            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Ana Sayfa",
                ButtonTooltip = "Ana Sayfa Özet Raporlar",
                KindName = "HomeOutline",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    // The home link passes no service, and it has no EnabledFunction, unlike every
                    // other link.
                    this.GetPage<BD_D_MainPage>(null, true);
                    // The action's argument is cast to MenuLinkItem, so the action must be invoked
                    // with the MenuLinkItem it belongs to or the cast throws.
                    this.SelectedMenuLink = (MenuLinkItem)p;
                })
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Tanımlar",
                ButtonTooltip = "Salon Tanımları / Müşteri Bilgileri",
                KindName = "BookOpenPageVariantOutline",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    // Going through the property means the first click, or the first
                    // EnabledFunction evaluation, fetches and caches the service.
                    this.GetPage<Catalog.DomainConfiguration>(this.DomainConfigurationService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.DomainConfigurationService.Enabled
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Satış",
                ButtonTooltip = "Satış",
                KindName = "Cart",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    this.GetPage<Sales.CheckManager>(this.CheckManagerService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.CheckManagerService.Enabled
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Satın Alma",
                ButtonTooltip = "Satın Alma Yönetimi",
                KindName = "CartPlus",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    this.GetPage<Purchasing.Purchasing>(this.PurchasingService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.PurchasingService.Enabled
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Stok",
                ButtonTooltip = "Stok Yönetimi",
                KindName = "ArchiveSettingsOutline",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    this.GetPage<Stock.Stock>(this.StockService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.StockService.Enabled
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Finans",
                ButtonTooltip = "Finans Yönetimi",
                KindName = "BankOutline",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    // Finance has a menu link but no case in GetServiceByPage, so the page type
                    // alone never resolves to its service there.
                    this.GetPage<Finance.Finance>(this.FinanceService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.FinanceService.Enabled
            });

            menuLinks.Add(new MenuLinkItem
            {
                ButtonLabel = "Raporlar",
                ButtonTooltip = "İşletme Raporları",
                KindName = "ChartArc",
                OpenLinkAction = new System.Action<LinkItem>(p =>
                {
                    // The reports link passes DomainRaportService, which is the same service
                    // GetServiceByPage returns for this page type.
                    this.GetPage<ERP.UI.Raports.DomainRaport>(this.DomainRaportService, true);
                    this.SelectedMenuLink = (MenuLinkItem)p;
                }),
                EnabledFunction = () => this.DomainRaportService.Enabled
            });

            return menuLinks;
        }

        /// <summary>
        /// Each section property fetches its service from the Client on first read and returns the
        /// cached instance afterwards. If GetService returns null, the field stays null and the
        /// next read asks again.
        /// </summary>
        public ERP.Service.Catalog.DomainConfigurationService DomainConfigurationService
        {
            get
            {
                if (this._domainConfigurationService == null)
                    this._domainConfigurationService = this.Client.GetService<ERP.Service.Catalog.DomainConfigurationService>();

                return this._domainConfigurationService;
            }
        }
        public ERP.Service.Sales.CheckManagerService CheckManagerService
        {
            get
            {
                if (this._checkManagerService == null)
                    this._checkManagerService = this.Client.GetService<ERP.Service.Sales.CheckManagerService>();

                return this._checkManagerService;
            }
        }
        /// <summary>
        /// The reports page service; the same lazy fetch-and-cache pattern as the other section
        /// properties.
        /// </summary>
        public ERP.Service.Raports.DomainRaportService DomainRaportService
        {
            get
            {
                if (this._domainRaportService == null)
                    this._domainRaportService = this.Client.GetService<ERP.Service.Raports.DomainRaportService>();

                return this._domainRaportService;
            }
        }
        public ERP.Service.Purchasing.PurchasingService PurchasingService
        {
            get
            {
                if (this._purchasingService == null)
                    this._purchasingService = this.Client.GetService<ERP.Service.Purchasing.PurchasingService>();

                return this._purchasingService;
            }
        }
        public ERP.Service.Stock.StockService StockService
        {
            get
            {
                if (this._stockService == null)
                    this._stockService = this.Client.GetService<ERP.Service.Stock.StockService>();

                return this._stockService;
            }
        }
        /// <summary>
        /// The finance service; like the others, it is cached so ResetDataSource can reach it
        /// later.
        /// </summary>
        public ERP.Service.Finance.FinanceService FinanceService
        {
            get
            {
                if (this._financeService == null)
                    this._financeService = this.Client.GetService<ERP.Service.Finance.FinanceService>();

                return this._financeService;
            }
        }

        /// <summary>
        /// The command opens the main page with a null service, the same call the home menu link
        /// makes, but it does not change SelectedMenuLink.
        /// </summary>
        public ICommand OpenMainCommand
        {
            get
            {
                if (this._openMainCommand == null)
                {
                    this._openMainCommand = new RelayCommand(p =>
                    {
                        this.GetPage<BD_D_MainPage>(null, true);
                    });
                }

                return this._openMainCommand;
            }
        }

        /// <summary>
        /// Unlike the Tanımlar menu link, this command passes null instead of
        /// DomainConfigurationService and leaves the selected menu link unchanged.
        /// </summary>
        public ICommand OpenDomainConfigurationCommand
        {
            get
            {
                if (this._openDomainConfigurationCommand == null)
                {
                    this._openDomainConfigurationCommand = new RelayCommand(p =>
                    {
                        this.GetPage<Catalog.DomainConfiguration>(null, true);
                    });
                }

                return this._openDomainConfigurationCommand;
            }
        }

        /// <summary>
        /// It opens the CheckManager page with a null service, whereas the Satış link passes
        /// CheckManagerService.
        /// </summary>
        public ICommand OpenSalesCommand
        {
            get
            {
                if (this._openSalesCommand == null)
                {
                    this._openSalesCommand = new RelayCommand(p =>
                    {
                        this.GetPage<Sales.CheckManager>(null, true);
                    });
                }

                return this._openSalesCommand;
            }
        }

        /// <summary>
        /// It opens the Purchasing page with a null service; the selected menu link is not updated.
        /// </summary>
        public ICommand OpenPurchasingCommand
        {
            get
            {
                if (this._openPurchasingCommand == null)
                {
                    this._openPurchasingCommand = new RelayCommand(p =>
                    {
                        this.GetPage<Purchasing.Purchasing>(null, true);
                    });
                }

                return this._openPurchasingCommand;
            }
        }

        /// <summary>
        /// It opens the Stock page with a null service; the selected menu link is not updated.
        /// </summary>
        public ICommand OpenStockCommand
        {
            get
            {
                if (this._openStockCommand == null)
                {
                    this._openStockCommand = new RelayCommand(p =>
                    {
                        this.GetPage<Stock.Stock>(null, true);
                    });
                }

                return this._openStockCommand;
            }
        }

        /// <summary>
        /// It opens the DomainRaport page with a null service; the selected menu link is not
        /// updated.
        /// </summary>
        public ICommand OpenRaportsCommand
        {
            get
            {
                if (this._openRaportsCommand == null)
                {
                    this._openRaportsCommand = new RelayCommand(p =>
                    {
                        this.GetPage<ERP.UI.Raports.DomainRaport>(null, true);
                    });
                }

                return this._openRaportsCommand;
            }
        }

        /// <summary>
        /// The base reset runs first, and then each section service is reset only if it has already
        /// been fetched.
        /// </summary>
        public override void ResetDataSource()
        {
            base.ResetDataSource();
            // The fields are read directly instead of through the properties, because a property
            // read would fetch a service just to reset it.
            if (this._checkManagerService != null)
                this._checkManagerService.ResetDataSource();
            if (this._domainConfigurationService != null)
                this._domainConfigurationService.ResetDataSource();
            if (this._domainRaportService != null)
                this._domainRaportService.ResetDataSource();
            if (this._purchasingService != null)
                this._purchasingService.ResetDataSource();
            if (this._stockService != null)
                this._stockService.ResetDataSource();
            if (this._financeService != null)
                this._financeService.ResetDataSource();
        }

        /// <summary>
        /// The main page is requested before the window exists and MenuOpened is set to true. The
        /// new MainWindow gets this container as DataContext, so its bindings resolve against the
        /// container's menu links and Open…Command properties.
        /// </summary>
        protected override System.Windows.Window GenerateMainWindow()
        {
            this.GetPage<ERP.UI.BD_D_MainPage>(null, true);
            this.MenuOpened = true;
            return new UI.MainWindow() { DataContext = this };
        }
    }
}
