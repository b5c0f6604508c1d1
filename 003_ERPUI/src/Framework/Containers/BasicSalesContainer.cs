/*
 * Acts as the sales-edition container for the WPF client. It lazily fetches and caches one service
 * per business module from the ClientManager, and exposes commands and menu links that open each
 * module's page. It also maps page types to the services behind them and report service types to
 * report pages, and builds a detail window for any supported service, binding that service as its
 * DataContext. Sales-order bill templates are sized from the bill configuration in centimetres
 * converted to WPF units. The main window is built after the home page has been requested. A reset
 * clears base state, then only those cached services that have already been created.
 */
using ERP.Service.Authentication;
using ERP.Service.Catalog;
using ERP.Service.Catalog.Migration;
using ERP.Service.Finance;
using ERP.Service.Framework;
using ERP.Service.Purchasing;
using ERP.Service.Raports;
using ERP.Service.Sales;
using ERP.Service.Sales.Campaign;
using ERP.Service.Sales.Card;
using ERP.Service.Stock;
using ERP.UI.Catalog;
using ERP.UI.Catalog.Migration;
using ERP.UI.Finance;
using ERP.UI.Framework.Printing;
using ERP.UI.Purchasing;
using ERP.UI.Raports;
using ERP.UI.Sales;
using ERP.UI.Stock;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Authentication = ERP.UI.Authentication;

namespace ERP.UI.Framework.Containers
{
    public class BasicSalesContainer : ContainerBase
    {
        //GET SERVICES WITH PROPERTIES
        private CatalogService _catalogService;
        /// <summary>
        /// Each service property follows the same lazy pattern. The first read calls
        /// Client.GetService and stores the result in the backing field, and later reads return
        /// that stored instance. Until first read the field stays null, which ResetDataSource
        /// relies on to skip services that were never used.
        /// </summary>
        public CatalogService CatalogService
        {
            get
            {
                if (_catalogService == null)
                {
                    _catalogService = Client.GetService<CatalogService>();
                }
                return _catalogService;
            }
        }

        private SalesService _salesService;
        public SalesService SalesService
        {
            get
            {
                if (_salesService == null)
                {
                    _salesService = Client.GetService<SalesService>();
                }
                return _salesService;
            }
        }

        private SalesCardService _salesCardService;
        public SalesCardService SalesCardService
        {
            get
            {
                if (_salesCardService == null)
                {
                    _salesCardService = Client.GetService<SalesCardService>();
                }
                return _salesCardService;
            }
        }

        private PurchasingService _purchasingService;
        public PurchasingService PurchasingService
        {
            get
            {
                if (_purchasingService == null)
                {
                    _purchasingService = Client.GetService<PurchasingService>();
                }
                return _purchasingService;
            }
        }

        private StockService _stockService;
        public StockService StockService
        {
            get
            {
                if (_stockService == null)
                {
                    _stockService = Client.GetService<StockService>();
                }
                return _stockService;
            }
        }

        private FinanceService _financeService;
        public FinanceService FinanceService
        {
            get
            {
                if (_financeService == null)
                {
                    _financeService = Client.GetService<FinanceService>();
                }
                return _financeService;
            }
        }

        /// <summary>
        /// Each open command is built once on first read and reused afterwards. Its parameter p is
        /// ignored. It calls GetPage with a null service and true, while the matching menu link
        /// passes the cached service property instead.
        /// </summary>
        private ICommand _openCatalogCommand;
        public ICommand OpenCatalogCommand
        {
            get
            {
                if (_openCatalogCommand == null)
                {
                    _openCatalogCommand = new RelayCommand(p =>
                    {
                        // Passes null as the service here, whereas the Katalog menu link passes
                        // CatalogService for the same page type.
                        GetPage<Catalog.Catalog>(null, true);
                    });
                }
                return _openCatalogCommand;
            }
        }

        private ICommand _openSalesCommand;
        public ICommand OpenSalesCommand
        {
            get
            {
                if (_openSalesCommand == null)
                {
                    _openSalesCommand = new RelayCommand(p =>
                    {
                        GetPage<Sales.Sales>(null, true);
                    });
                }
                return _openSalesCommand;
            }
        }

        private ICommand _openPurchasingCommand;
        public ICommand OpenPurchasingCommand
        {
            get
            {
                if (_openPurchasingCommand == null)
                {
                    _openPurchasingCommand = new RelayCommand(p =>
                    {
                        GetPage<Purchasing.Purchasing>(null, true);
                    });
                }
                return _openPurchasingCommand;
            }
        }

        private ICommand _openStockCommand;
        public ICommand OpenStockCommand
        {
            get
            {
                if (_openStockCommand == null)
                {
                    _openStockCommand = new RelayCommand(p =>
                    {
                        GetPage<Stock.Stock>(null, true);
                    });
                }
                return _openStockCommand;
            }
        }

        private ICommand _openMainCommand;
        public ICommand OpenMainCommand
        {
            get
            {
                if (_openMainCommand == null)
                {
                    _openMainCommand = new RelayCommand(p =>
                    {
                        GetPage<MainPage>(null, true);
                    });
                }
                return _openMainCommand;
            }
        }

        public BasicSalesContainer(ClientManager client) : base(client)
        {

        }

        /// <summary>
        /// Resolves the service for a page by exact type equality, tested in order, so a subclass
        /// of a listed page type does not match and yields null. It calls Client.GetService
        /// directly rather than using the cached properties. MainPage is paired with ReportService,
        /// and any other type, including null, returns null.
        /// </summary>
        protected override ServiceBase GetServiceByPage(Type pageType)
        {
            if (pageType == typeof(Catalog.Catalog))
            {
                return Client.GetService<CatalogService>();
            }
            if (pageType == typeof(Sales.Sales))
            {
                return Client.GetService<SalesService>();
            }
            if (pageType == typeof(Purchasing.Purchasing))
            {
                return Client.GetService<PurchasingService>();
            }
            if (pageType == typeof(Stock.Stock))
            {
                return Client.GetService<StockService>();
            }
            if (pageType == typeof(Finance.Finance))
            {
                return Client.GetService<FinanceService>();
            }
            // The home page is backed by the report service rather than by a module service.
            if (pageType == typeof(MainPage))
            {
               return Client.GetService<ReportService>();                
            }
            return null;
        }

        /// <summary>
        /// Performs the reverse lookup for report services only, again by exact type equality, from
        /// each report service type to its report page type. Any service type not listed, module
        /// services included, returns null.
        /// </summary>
        public override Type GetPageTypeByServiceType(Type serviceType)
        {
            if (serviceType == typeof(GeneralSalesReportService))
            {
                return typeof(GeneralSalesReport);
            }
            if (serviceType == typeof(GeneralStockReportService))
            {
                return typeof(GeneralStockReport);
            }
            if (serviceType == typeof(ExpirationDateReportService))
            {
                return typeof(ExpirationDateReport);
            }
            if (serviceType == typeof(CreditDebitReportService))
            {
                return typeof(CreditDebitReport);
            }
            if (serviceType == typeof(SalesTrendRaportService))
            {
                return typeof(SalesTrendReport);
            }
            return null;
        }

        /// <summary>
        /// Chooses a window by testing the service with `is` down an else-if chain. A derived
        /// service type therefore matches its base's branch, and the first matching branch wins. A
        /// null service or an unmatched type returns null without registering anything.
        /// </summary>
        public override ContentControl GetWindow(IServiceBase service)
        {
            ContentControl window = null;
            if (service != null)
            {
                if (service is ProductService)
                {
                    window = new Product();
                }
                else if (service is CategoryService)
                {
                    window = new Category();
                }
                else if (service is SalesOrderService)
                {
                    window = new SalesOrder();
                }
                else if (service is SalesReturnOrderService)
                {
                    window = new SalesReturnOrder();
                }
                else if (service is CustomerService)
                {
                    window = new Customer();
                }
                else if (service is CardService)
                {
                    window = new SalesCard();
                }
                else if (service is CardChargeService)
                {
                    window = new SalesCardCharge();
                }
                else if (service is PurchasingOrderService)
                {
                    window = new PurchasingOrder();
                }
                else if (service is CanceledOrderService)
                {
                    // A canceled-order service opens the purchasing return window.
                    window = new PurchasingReturn();
                }
                else if (service is PurchasingPaymentService)
                {
                    window = new PurchasingPayment();
                }
                else if (service is FirmService)
                {
                    window = new Firm();
                }
                else if (service is InventoryCheckService)
                {
                    window = new InventoryCheck();
                }
                else if (service is StockSchemeService)
                {
                    window = new StockScheme();
                }
                else if (service is StockTransferService)
                {
                    window = new StockTransfer();
                }
                else if (service is PaymentService)
                {
                    // The general PaymentService opens the sales payment window, which is separate
                    // from the purchasing payment window above.
                    window = new SalesPayment();
                }
                else if (service is SalesCampaignService)
                {
                    window = new SalesCampaign();
                }
                else if (service is QuantityTypeService)
                {
                    window = new QuantityType();
                }
                else if (service is PrintProductLabelService)
                {
                    window = new PrintProductLabel();
                }
                else if (service is UserService)
                {
                    window = new Authentication.User();
                }
                else if (service is RoleService)
                {
                    window = new Authentication.Role();
                }
                else if (service is BasicDebitAccountService)
                {
                    window = new BasicDebitAccount();
                }
                else if (service is CatalogUploadService)
                {
                    window = new CatalogDataImport();
                }
                else if (service is InventoryCheckUploadService)
                {
                    window = new InventoryCheckUpload();
                }
                else if (service is BulkProductService)
                {
                    window = new BulkProductUpdate();
                }
                // Only a created window is bound and registered. The service acts as the window's
                // view model, and AddControl stores the window under the service's Id.
                if (window != null)
                {
                    window.DataContext = service;
                    AddControl(service.Id, window);
                }
            }
            return window;
        }

        /// <summary>
        /// Builds printing controls only when serviceType is the SalesOrder model type; every other
        /// type returns null. InfomationBill gets the information-bill template, and every other
        /// printing type for a sales order falls to the package template.
        /// </summary>
        public override ContentControl GetPrintingControl(Type serviceType, PrintingType printingType)
        {
            if (serviceType == typeof(ERP.Model.Sales.SalesOrder))
            {
                if (printingType == PrintingType.InfomationBill)
                {
                    OrderPrintingTemplate printingTemplate = new OrderPrintingTemplate();
                    // The title always comes from configuration. The footer is collapsed when it
                    // is null or empty, so no blank footer line takes up space on the bill.
                    printingTemplate.txtTitle.Text = Client.ConfigurationService.BillConfiguration.BillTitle;
                    if (string.IsNullOrEmpty(Client.ConfigurationService.BillConfiguration.BillFooter))
                    {
                        printingTemplate.txtFooter.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        printingTemplate.txtFooter.Text = Client.ConfigurationService.BillConfiguration.BillFooter;
                    }

                    // Treats the configured width as centimetres and converts it to WPF
                    // device-independent units at 96 per inch and 2.54 cm per inch. For example, 8
                    // cm gives 8 * 96 / 2.54 ≈ 302.36.
                    printingTemplate.Width = (double)Client.ConfigurationService.BillConfiguration.InfoBillWidth * 96.0 / 2.54;
                    // A margin is applied only when it is positive; zero or a negative value
                    // leaves the template's own padding in place. It pads only left and right, so
                    // 0.5 cm becomes about 18.90 units on each side.
                    if (Client.ConfigurationService.BillConfiguration.InfoBillMargin > 0)
                    {
                        double margin = (double)Client.ConfigurationService.BillConfiguration.InfoBillMargin * 96.0 / 2.54;
                        printingTemplate.Padding = new Thickness(margin, 0.0, margin, 0.0);
                    }

                    return printingTemplate;
                }
                else
                {
                    // The package template takes the same title and footer handling, plus its own
                    // font sizes and width. It applies no margin.
                    OrderPackageTemplate printingTemplate = new OrderPackageTemplate();
                    printingTemplate.txtTitle.Text = Client.ConfigurationService.BillConfiguration.BillTitle;
                    if (string.IsNullOrEmpty(Client.ConfigurationService.BillConfiguration.BillFooter))
                    {
                        printingTemplate.txtFooter.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        printingTemplate.txtFooter.Text = Client.ConfigurationService.BillConfiguration.BillFooter;
                    }
                    printingTemplate.TitleFontSize = Client.ConfigurationService.BillConfiguration.PackageTitleFontSize;
                    printingTemplate.ItemsFontSize = Client.ConfigurationService.BillConfiguration.PackageItemsFontSize;
                    // Uses the same centimetre conversion as the information bill. A 10 cm package
                    // width becomes about 377.95 units.
                    printingTemplate.Width = (double)Client.ConfigurationService.BillConfiguration.PackageBillWidth * 96.0 / 2.54;
                    return printingTemplate;
                }
            }
            return null;
        }

        /// <summary>
        /// Requests the home page before building the window, so a page is already current when the
        /// window first binds. The menu starts opened, and the window binds to this container.
        /// </summary>
        protected override Window GenerateMainWindow()
        {
            GetPage<MainPage>(null, true);
            MenuOpened = true;
            MainWindow window = new MainWindow();
            window.DataContext = this;
            return window;
        }

        /// <summary>
        /// Builds six menu links. Home has no EnabledFunction, and every other link is enabled from
        /// its module service's Enabled flag. Reading that flag goes through the lazy property, so
        /// evaluating it creates and caches the service. Each OpenLinkAction receives the clicked
        /// item as p and marks it selected, and p becomes null through `as` if it is not a
        /// MenuLinkItem.
        /// </summary>
        protected override List<MenuLinkItem> LoadMenuLinks()
        {
            List<MenuLinkItem> menuLinkItems = new List<MenuLinkItem>();

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Ana Sayfa",
                ButtonTooltip = "Ana Sayfa Özet Raporlar",
                KindName = "HomeOutline",
                OpenLinkAction = (p) =>
                {
                    // The home link passes a null service, the same as OpenMainCommand.
                    GetPage<MainPage>(null, true);
                    SelectedMenuLink = p as MenuLinkItem;
                }
            });

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Katalog",
                ButtonTooltip = "Ürün, kategori, birim  tanımlam işlemleri.",
                KindName = "BookOpenPageVariantOutline",
                OpenLinkAction = (p) =>
                {
                    // Module links pass their cached service, so the page opens with the same
                    // instance that EnabledFunction reads.
                    GetPage<Catalog.Catalog>(CatalogService, true);
                    SelectedMenuLink = p as MenuLinkItem;
                },
                EnabledFunction = () => CatalogService.Enabled
            });

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Satış",
                ButtonTooltip = "Satış, İade ve ödeme işlemleri.",
                KindName = "BarcodeScan",
                OpenLinkAction = (p) =>
                {
                    GetPage<Sales.Sales>(SalesService, true);
                    SelectedMenuLink = p as MenuLinkItem;
                },
                EnabledFunction = () => SalesService.Enabled
            });

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Satın Alma",
                ButtonTooltip = "Satın Alma Yönetimi",
                KindName = "CartPlus",
                OpenLinkAction = (p) =>
                {
                    GetPage<Purchasing.Purchasing>(PurchasingService, true);
                    SelectedMenuLink = p as MenuLinkItem;
                },
                EnabledFunction = () => PurchasingService.Enabled
            });

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Stok",
                ButtonTooltip = "Stok Yönetimi",
                KindName = "ArchiveSettingsOutline",
                OpenLinkAction = (p) =>
                {
                    GetPage<Stock.Stock>(StockService, true);
                    SelectedMenuLink = p as MenuLinkItem;
                },
                EnabledFunction = () => StockService.Enabled
            });

            menuLinkItems.Add(new MenuLinkItem()
            {
                ButtonLabel = "Finans",
                ButtonTooltip = "Finans Yönetimi",
                KindName = "BankOutline",
                OpenLinkAction = (p) =>
                {
                    GetPage<Finance.Finance>(FinanceService, true);
                    SelectedMenuLink = p as MenuLinkItem;
                },
                EnabledFunction = () => FinanceService.Enabled
            });
            return menuLinkItems;
        }

        // RESET DATA SOURCES
        public override void ResetDataSource()
        {
            // Base state is reset first, then each module service. The backing fields are read
            // instead of the properties, so a service that has never been fetched stays uncreated
            // and is skipped rather than being fetched just to be reset.
            base.ResetDataSource();
            if (_catalogService != null)
            {
                // The order below does not depend on any result, since each service resets only
                // its own data source.
                _catalogService.ResetDataSource();
            }
            if (_salesService != null)
            {
                _salesService.ResetDataSource();
            }
            if (_salesCardService != null)
            {
                // SalesCardService is reset here when present, even though no menu link or page
                // mapping in this class fetches it.
                _salesCardService.ResetDataSource();
            }
            if (_purchasingService != null)
            {
                _purchasingService.ResetDataSource();
            }
            if (_stockService != null)
            {
                _stockService.ResetDataSource();
            }
            if (_financeService != null)
            {
                // FinanceService is reset last; ReportService is not cached in this class and is
                // not reset here.
                _financeService.ResetDataSource();
            }
        }
    }
}
