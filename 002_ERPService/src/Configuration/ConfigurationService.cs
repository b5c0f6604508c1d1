/*
 * Keeps the program's settings as public properties and moves them to and from the appSettings of
 * the executable's config file by reflection. Load and Save walk this class, BillConfiguration and
 * SalesOrderConfiguration, each under its own key prefix, so a new settable property of a setting
 * type is stored with no further code. Load also hands the database name, mode, server and port to
 * the data source, while Save leaves those keys alone. The account, database and exception
 * services are made on first read and point back to this instance.
 */
using ERP.Service.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// The program's settings, read from and written to the appSettings of the program's config
    /// file. Load runs when the host creates the service; the database mode, server and port are
    /// the keys DatabaseConfigurationService.Save writes.
    /// </summary>
    public class ConfigurationService : ServiceBase
    {
        #region Properties
        /// <summary>
        /// It is made directly rather than through GetService, so it has no Client. It reaches the
        /// host through this back-reference instead, which is why the reference is set on creation.
        /// </summary>
        private AccountService _accountService;
        public AccountService AccountService
        {
            get
            {
                if (_accountService == null)
                {
                    _accountService = new AccountService { Configuration = this };
                }
                return _accountService;
            }
        }

        private DatabaseConfigurationService _databaseConfigurationService;
        public DatabaseConfigurationService DatabaseConfigurationService
        {
            get
            {
                if (_databaseConfigurationService == null)
                {
                    _databaseConfigurationService = Client.GetService<DatabaseConfigurationService>();
                    _databaseConfigurationService.Configuration = this;
                }
                return _databaseConfigurationService;
            }
        }

        private ExceptionsCollectionService _exceptionsCollection;
        public ExceptionsCollectionService ExceptionsCollection
        {
            get
            {
                if (_exceptionsCollection == null)
                {
                    _exceptionsCollection = Client.GetService<ExceptionsCollectionService>();
                    // Bound to the Logs set of the data source that is current on the first read.
                    // ResetDataSource drops the collection, so the next read binds it to the new
                    // source.
                    _exceptionsCollection.Dataset = DataSource.Logs;
                    _exceptionsCollection.FilterContext = new ExceptionsFilters();
                }
                return _exceptionsCollection;
            }
        }

        /// <summary>
        /// The address of the maker's server: product info, packages, licence account and
        /// exception reports.
        /// </summary>
        public string DomainName { get; set; }

        /// <summary>
        /// The folder under the working directory that packages are downloaded into, with a
        /// leading separator.
        /// </summary>
        public string ReleaseFolder { get; set; } = "\\Release";

        /// <summary>
        /// Stored under its bare name, like DomainName and ReleaseFolder. These are the only
        /// properties of this class that SettingProperties picks: Enabled has no setter, and the
        /// rest are not setting types.
        /// </summary>
        public bool DeleteItemsEnabled { get; set; }

        public BillConfiguration BillConfiguration { get; } = new BillConfiguration();

        private SalesOrderConfigurationService _salesOrderConfiguration;
        public SalesOrderConfigurationService SalesOrderConfiguration
        {
            get
            {
                if (_salesOrderConfiguration == null)
                {
                    _salesOrderConfiguration = new SalesOrderConfigurationService();
                }
                return _salesOrderConfiguration;
            }
        }

        public bool Enabled => ExceptionsCollection.Enabled;
        #endregion

        #region Commands
        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // The command parameter is ignored, and every execution writes all settings.
                    _saveCommand = new RelayCommand(p =>
                    {
                        Save();
                    });
                }
                return _saveCommand;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads the settings; a key that is not in the file keeps its default. The data source
        /// takes its database name, mode, server and port from them.
        /// </summary>
        public void Load()
        {
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
            // With an empty prefix the keys are the bare property names, e.g. DomainName. A value
            // that does not parse to the property's type throws out of Load, as nothing here
            // catches it.
            LoadValues(settings, string.Empty, this);
            LoadValues(settings, "BillConfiguration.", BillConfiguration);
            // SelectedpaymentTypes has no setter but is a list, so it is read as comma separated
            // enum names. For example, SalesOrderConfiguration.SelectedpaymentTypes = "Cash,POS"
            // fills it with PaymentType.Cash and PaymentType.POS. The PaymentTypes dictionary is
            // not an IList and is never stored.
            LoadValues(settings, "SalesOrderConfiguration.", SalesOrderConfiguration);

            string dataBaseName = settings["DataBaseName"]?.Value;
            if (!string.IsNullOrEmpty(dataBaseName))
            {
                DataSourceFactory.GetInstance().DataBaseName = dataBaseName;
            }
            DatabaseConfigurationService database = DatabaseConfigurationService;
            int port;
            if (int.TryParse(settings["ServerPort"]?.Value, out port))
            {
                database.ServerPort = port;
            }
            string server = settings["DataBaseServer"]?.Value;
            // The modes are exclusive and checked in order: a local database wins over a local
            // server, which wins over a named server. With none set, no mode is changed, and the
            // data source is configured from whatever the service already holds.
            if (settings["UseLocalDataBase"]?.Value == "1")
            {
                database.UseLocalDataBase = true;
            }
            else if (settings["UseLocalServer"]?.Value == "1")
            {
                // Looks up the Windows service of the local database.
                database.UseServer = true;
                database.UseLocalServer = true;
            }
            else if (!string.IsNullOrEmpty(server))
            {
                database.UseServer = true;
                database.DataBaseServer = server;
            }
            database.ConfigureDataSource();
        }

        /// <summary>
        /// Writes the program's settings and the bill and sales order settings; the database
        /// settings are saved by DatabaseConfigurationService.
        /// </summary>
        public void Save()
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            SaveValues(config.AppSettings.Settings, string.Empty, this);
            SaveValues(config.AppSettings.Settings, "BillConfiguration.", BillConfiguration);
            SaveValues(config.AppSettings.Settings, "SalesOrderConfiguration.", SalesOrderConfiguration);
            config.Save();
            // Drops the cached appSettings section so that later ConfigurationManager reads see
            // the values just written.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The properties that the type itself declares and that hold settings: settable text,
        /// number, flag and enum values, and lists of them (saved comma separated).
        /// </summary>
        private static IEnumerable<PropertyInfo> SettingProperties(object target)
        {
            // DeclaredOnly keeps out properties inherited from ServiceBase. A property qualifies
            // when it has no index, its value or item type is a setting type, and it is either
            // settable or a list that can be filled in place.
            return target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSettingType(ValueType(p))
                    && (p.GetSetMethod() != null || typeof(IList).IsAssignableFrom(p.PropertyType)));
        }

        /// <summary>
        /// The type of the value, or of the list's items.
        /// </summary>
        private static Type ValueType(PropertyInfo property)
        {
            // For example, List<PaymentType> gives PaymentType and PaymentType? gives PaymentType.
            // A non-generic list keeps its own type and so is not a setting.
            Type type = property.PropertyType;
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
                type = type.GetGenericArguments()[0];
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        private static bool IsSettingType(Type type)
        {
            // IsPrimitive covers bool, int, double and the other built-in numeric types; decimal
            // is not primitive, so it is listed separately.
            return type == typeof(string) || type == typeof(decimal) || type.IsPrimitive || type.IsEnum;
        }

        private static object Parse(string text, Type type)
        {
            // Null is saved as an empty string, so it loads back as null here, e.g. an unset
            // DefaultPaymentType.
            if (string.IsNullOrEmpty(text))
                return null;
            // Enums are parsed by name, matching what SaveValues writes. Other values use the
            // invariant culture, so "8.5" reads the same on any locale.
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static void LoadValues(KeyValueConfigurationCollection settings, string prefix, object target)
        {
            foreach (PropertyInfo property in SettingProperties(target))
            {
                KeyValueConfigurationElement element = settings[prefix + property.Name];
                // A key absent from the file leaves the property at its current value, so class
                // defaults such as InfoBillWidth = 8 survive.
                if (element == null)
                    continue;
                IList list = property.GetValue(target) as IList;
                if (list != null)
                {
                    // The list is emptied and refilled in place. Empty entries are skipped, so
                    // "Cash,,POS" gives two items.
                    list.Clear();
                    foreach (string item in element.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        list.Add(Parse(item, ValueType(property)));
                }
                else
                {
                    property.SetValue(target, Parse(element.Value, ValueType(property)));
                }
            }
        }

        private static void SaveValues(KeyValueConfigurationCollection settings, string prefix, object target)
        {
            foreach (PropertyInfo property in SettingProperties(target))
            {
                object value = property.GetValue(target);
                // Lists are joined with commas and values are written in the invariant culture, so
                // an enum gives its name and decimal 8.5 gives "8.5".
                string text = value is IList ? string.Join(",", ((IList)value).Cast<object>().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture))) : Convert.ToString(value, CultureInfo.InvariantCulture);
                // Existing keys are overwritten and new ones are added, so keys with no matching
                // property, such as the database mode, stay in the file.
                if (settings.AllKeys.Contains(prefix + property.Name))
                    settings[prefix + property.Name].Value = text;
                else
                    settings.Add(new KeyValueConfigurationElement(prefix + property.Name, text));
            }
        }

        public override void ResetDataSource()
        {
            base.ResetDataSource();
            // Forgets the collection bound to the old source's Logs. The notification makes
            // bindings read the property again, which rebuilds it on the new source.
            _exceptionsCollection = null;
            OnPropertyChanged("ExceptionsCollection");
        }
        #endregion
    }
}
