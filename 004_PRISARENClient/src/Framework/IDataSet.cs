using PRISAREN.Client.Configuration;
using PRISAREN.Client.Transaction;
using System.Collections.Generic;

namespace PRISAREN.Client.Framework
{
    /// <summary>
    /// Type-independent access to a cached table so transactions can drive commit and rollback
    /// across sets.
    /// </summary>
    public interface IDataSet
    {
        DataSetConfiguration Configuration { get; }

        /// <summary>
        /// پاک کردن داده های حافظه سیستم تا زمانی که بار دیگر از داده های جدید از دیتابیس خوانده شوند
        /// </summary>
        void Refresh();
        void ClearCache();
        void ClearChange();
        IEnumerable<ChangeItem> GetEntries();

        void CommitChangeItems();
        /// <summary>
        /// تغییرات انجام شده در کش را به حالت قبل از تغییر باز می گرداند
        /// </summary>
        void RollbackChangeItems();
        /// <summary>
        /// پایگاه داده مرتبط با داده های کش
        /// </summary>
        DataSource DataSource { get; set; }
        /// <summary>
        /// Returns null or default when the id is 0 or the record does not exist.
        /// </summary>
        object GetItemById(int id);
        /// <summary>
        /// بر می گرداند شماره شناسه آیتم مورد نظر را در صورت نیاز ایجاد می کند
        /// </summary>
        /// <param name="item"></param>
        /// <param name="changeitem"></param>
        /// <returns></returns>
        int GetItemIdentity(object item, out ChangeItem changeitem);
        /// <summary>
        /// Reads the key value only and never creates anything.
        /// </summary>
        int GetIdentity(object item);
    }
}
