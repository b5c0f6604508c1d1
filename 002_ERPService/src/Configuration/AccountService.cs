using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// The licence account of this installation: the product it holds and its modules.
    /// </summary>
    public class AccountService
    {
        [JsonIgnore]
        public ConfigurationService Configuration { get; set; }

        public string AccountId { get; set; }

        public string AccountName { get; set; }

        /// <summary>
        /// The package the account holds, e.g. BD_A, BD_B, BD_K or BD_D.
        /// </summary>
        public string ProductCode { get; set; }

        public List<string> Modules { get; } = new List<string>();

        public bool IsDemoDataBase { get; set; }

        public bool Release_BD_K
        {
            get { return ProductCode == "BD_K"; }
        }

        /// <summary>
        /// No package is held: the program asks for a payment and stays read-only.
        /// </summary>
        [JsonIgnore]
        public bool PaymentRequired
        {
            get { return string.IsNullOrEmpty(ProductCode); }
        }

        [JsonIgnore]
        public string GetAccountInfoURL
        {
            get
            {
                return string.Format("{0}/AccountManagement/GetAccountInfo/{1}/", Configuration.DomainName, Uri.EscapeDataString(Environment.MachineName));
            }
        }

        /// <summary>
        /// Asks the account server for this installation's account. Only its answer gives a
        /// package: a refusal, an error or no answer leaves the account empty, and the program
        /// read-only.
        /// </summary>
        public void Load()
        {
            AccountId = null;
            AccountName = null;
            ProductCode = null;
            Modules.Clear();
            IsDemoDataBase = false;
            try
            {
                using (HttpClient accountClient = new HttpClient())
                {
                    accountClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage response = accountClient.GetAsync(GetAccountInfoURL).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        AccountService account = JsonConvert.DeserializeObject<AccountService>(response.Content.ReadAsStringAsync().Result);
                        AccountId = account.AccountId;
                        AccountName = account.AccountName;
                        ProductCode = account.ProductCode;
                        Modules.AddRange(account.Modules);
                        IsDemoDataBase = account.IsDemoDataBase;
                    }
                }
            }
            catch (Exception ex)
            {
                Configuration.Client.LogException(ex.ToString());
            }
            Configuration.Client.ReadonlyMode = PaymentRequired;
        }
    }
}
