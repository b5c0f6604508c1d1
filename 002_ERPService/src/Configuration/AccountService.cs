using System.Collections.Generic;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// The licence account of this installation: the product it holds and its modules.
    /// </summary>
    public class AccountService
    {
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
    }
}
