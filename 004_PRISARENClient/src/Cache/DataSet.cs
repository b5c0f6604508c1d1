using PRISAREN.Client.Framework;
using PRISAREN.Client.Configuration;
using PRISAREN.Client.Transaction;
using PRISAREN.Client.Framework.Enum;
using PRISAREN.Common.Framework;
using System;
using System.Threading.Tasks;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Client.Cache;

namespace PRISAREN.Client.Cache
{
    /// <summary>
    /// کشویی است معادل یک جدول
    /// </summary>
    public class DataSet<T> : IDataSet
    {
        /// <summary>
        /// تنظیمات اختصاصی کشوی کش
        /// </summary>
        DataSetConfiguration _configuration;
        /// <summary>
        /// Resolved lazily from ConfigManager on first read and cached; the lazy read is unlocked,
        /// so two threads may both fetch it.
        /// </summary>
        public DataSetConfiguration Configuration
        {
            get
            {
                if (_configuration == null)
                    _configuration = ConfigManager.GetInstance().GetConfig(typeof(T));
                return _configuration;
            }
        }

        /// <summary>
        /// بانک داده ای که کشوی داده ای با ان سینک میشود
        /// </summary>
        public DataSource DataSource { get; set; }

        /// <summary>
        /// کشوی داده های تغییر یافته در کش
        /// </summary>
        ChangeSet<T> _changeSet;
        /// <summary>
        /// Created on first use and bound back to this set so change items can reach it.
        /// </summary>
        ChangeSet<T> ChangeSet
        {
            get
            {
                if (_changeSet == null)
                    _changeSet = new ChangeSet<T>() { DataSet = this };
                return _changeSet;
            }
        }

        /// <summary>
        /// این لیست قبلا خوانده شده است
        /// </summary>
        IdentityCollection<int, ItemVersion<T>> _itemsById;
        /// <summary>
        /// Double-checked lock so concurrent readers share one identity map; Refresh sets the field
        /// back to null and the next read builds a fresh one.
        /// </summary>
        public IdentityCollection<int, ItemVersion<T>> ItemsById
        {
            get
            {
                if (_itemsById == null)
                {
                    lock (this)
                    {
                        if (_itemsById == null)
                            _itemsById = new IdentityCollection<int, ItemVersion<T>>();
                    }
                }
                return _itemsById;
            }
        }


        #region Change the collection
        /// <summary>
        /// اضافه کردن آیتم جدید به کش 
        /// </summary>
        /// <param name="item"></param>
        public ChangeItem Add(T item)
        {
            // A null result from ChangeSet.AddItem means no change was recorded, so no commit
            // action is attached.
            var ci = ChangeSet.AddItem(item, ChangeState.Added);
            if (ci != null)
            {
                // Runs only on commit, after the item has been given an id; ids of zero or below
                // never enter the identity map.
                ci.CommitAction = () =>
                {
                    if (ci.ItemId > 0)
                        ItemsById[ci.ItemId] = new ItemVersion<T>() { Item = item, Data = ci.ItemData, MaxDbTime = MaxDbTime };
                    //اگر فیلتر جاری با شرط آیتم همخوانی دارد به لیست فیلتر شده اضافه شود
                    if (CurrentList != null && CurrentList.CheckFilters(item) == true)
                        CurrentList.Add(item);
                    // When the current list is the all-items list, it was already updated by the
                    // filter check above, so it is skipped here to avoid adding the item twice.
                    if (AllItemsList != null)
                        if (CurrentList == null || CurrentList != AllItemsList)
                            AllItemsList.Add(item);
                };
            }
            return ci;
        }
        /// <summary>
        /// به روز سانی آیتم در کش
        /// </summary>
        /// <param name="item"></param>
        public void Update(T item, bool instantly = false)
        {
            ChangeItem ci;
            // With instantly set to true nothing is recorded in the change set at all.
            if (!instantly)
            {
                ci = ChangeSet.AddItem(item, ChangeState.Changed);
                // The state is checked because ChangeSet.AddItem can return an entry left in
                // another state, and only a Changed entry gets these actions.
                if (ci != null && ci.State == ChangeState.Changed)
                {
                    ci.CommitAction = () =>
                    {
                        if (CurrentList != null && CurrentList.CheckFilters(item) == true)
                            CurrentList.Update(item);
                        if (AllItemsList != null)
                            if (CurrentList == null || CurrentList != AllItemsList)
                                AllItemsList.Update(item);
                        ItemVersion<T> iv;
                        // After commit, the stored JSON snapshot becomes the new baseline that
                        // rollback restores from.
                        if (ItemsById.TryGetValue(ci.ItemId, out iv))
                            iv.Data = ci.ItemData;
                    };

                    // Rollback copies the last committed JSON snapshot back onto the same
                    // instance, so references held elsewhere stay valid; without a snapshot the
                    // item keeps its edits.
                    ci.RollbackAction = () =>
                    {
                        ItemVersion<T> iv;
                        if (ItemsById.TryGetValue(ci.ItemId, out iv) && !string.IsNullOrEmpty(iv.Data))
                            Configuration.CloneProperties(JsonConvert.DeserializeObject<T>(iv.Data), item);
                    };
                }
            }
        }
        /// <summary>
        /// پاک کردن آیتمی از کش
        /// </summary>
        /// <param name="item"></param>
        public void Delete(T item)
        {
            var ci = ChangeSet.AddItem(item, ChangeState.Deleted);
            if (ci != null)
            {
                // Removed from the current list whether or not it still matches the filter: an
                // item edited since the list was read may no longer match it.
                ci.CommitAction = () =>
                {
                    if (CurrentList != null)
                        CurrentList.Remove(item);
                    if (AllItemsList != null)
                        if (CurrentList == null || CurrentList != AllItemsList)
                            AllItemsList.Remove(item);
                };
            }
        }
        /// <summary>
        /// Creates a new instance and copies properties through the configuration; the original is
        /// left unchanged.
        /// </summary>
        public T CloneItem(T item)
        {
            var newitem = Activator.CreateInstance<T>();
            Configuration.CloneProperties(item, newitem);
            return newitem;
        }
        /// <summary>
        /// حذف مستقیم آیتم از دیتابیس
        /// </summary>
        /// <param name="id"></param>
        public void DeleteInstantly(int id)
        {
            // Goes straight to the data source and bypasses the change set, so neither the cached
            // lists nor the identity map are updated.
            DataSource.Delete(new DeleteRequest()
            {
                CollectionName = Configuration.CollectionName,
                GetById = true,
                Id = id
            });
        }

        #endregion

        #region kernel
        /// <summary>
        /// بیشترین تاریخ از بین آیتمهای خوانده شده در دیتابیس را ذخیره می کند   
        /// </summary>
        public long MaxDbTime { get; set; }
        /// <summary>
        /// شناسه آیتمهای مدل را باز می گرداند
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int GetIdentity(object item)
        {
            return Configuration.GetIdentity(item);
        }
        /// <summary>
        /// این متد وقتی صدا زده میشود که یک مدل نیاز به لود شدن داشته باشد 
        /// مثل وقتی که از دیتابیس تنها فیلدهای محدودی از شی فچ میشود
        /// برای مثال اگر فقط شناسه شی برگردانده شده باشد
        /// چون شناسه فیلد اجباری است متد بالا بطور حتم صدا زده خواهد شد
        /// زمانی که یک شی از پایگاه داده واکشی می گردد به ازای فیلدهای پلیمورفیسمی آن این متد فراخوانی می شود
        /// </summary>
        /// <param name="item"></param>
        /// <param name="loadparent"></param>
        void LoadItem(T item, bool loadparent = true)
        {
            // The parent record shares this item's id, so it is read with the same identity.
            if (loadparent && Configuration.ParentCollection != null)
                Configuration.ParentCollection.RelatedProperty.SetValue(item, DataSource.GetItemById(Configuration.ParentCollection.MasterConfiguration.CollectionName, GetIdentity(item)));
            LoadFkProperties(item, false);
            // Relation properties are copied from master properties only when a parent collection
            // exists and the parent was not loaded here.
            if (Configuration.ParentCollection != null && !loadparent)
                foreach (var pr in Configuration.PropertyRelations.Values)
                    pr.Property.SetValue(item, GetPropertyValue(item, pr.MasterPropertyName));
        }
        /// <summary>
        /// بارگذاری ویژگیهای ارجاعی به مدل دیگر
        /// </summary>
        /// <param name="item"></param>
        /// <param name="loadAll"></param>
        void LoadFkProperties(T item, bool loadAll)
        {
            // A relation is loaded only when it is forced, when the configuration loads all
            // relations, or when it is marked AutoLoad; entries with no related configuration are
            // skipped.
            foreach (var kv in Configuration.FkDefinitions.Values)
                if (kv != null && kv.RelatedConfiguration != null)
                    if (loadAll || Configuration.LoadAllRelations || kv.AutoLoad)
                        LoadProperty(item, kv, Configuration.ModelType, 0);
        }
        /// <summary>
        /// بار گذاری ویژگیهای ارجاعی به مدل دیگر
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fkproperty"></param>
        /// <param name="currentType"></param>
        /// <param name="startindex"></param>
        void LoadProperty(object item, FkConfiguration fkproperty, Type currentType, int startindex = 0)
        {
            if (currentType == null)
                return;
            var parentitem = item;
            // Walks a dotted property path; for "A.B.C", j=0 and 1 step through the objects and
            // j=2 is the final property holding the key.
            for (int j = startindex; j < fkproperty.Definition.PropertyList.Length; j++)
            {
                var aprop = ConfigManager.GetInstance().GetProperty(currentType, fkproperty.Definition.PropertyList[j]);
                if (aprop == null)
                    return;
                currentType = aprop.PropertyType;

                // Only intermediate steps change the target object; the last path segment keeps
                // parentitem as the owner of the key property.
                if (j + 1 < fkproperty.Definition.PropertyList.Length)
                {
                    parentitem = aprop.GetValue(parentitem, null);
                    if (parentitem == null)
                        return;
                }

                //در لیست جاسازی مجموعه باید نوع از راه دیگر استخراج گردد و با بالا یکی شود
                if (currentType.IsGenericType)
                {
                    if (parentitem != null)
                    {
                        var list = parentitem as System.Collections.IList;
                        if (list != null)
                            for (int i = 0; i < list.Count; i++)
                            {
                                object nitem = list.Count > i ? list[i] : null;
                                if (nitem != null)
                                    LoadProperty(nitem, fkproperty, nitem.GetType(), j + 1);
                            }
                    }
                    return;
                }
            }
            // The key property is read as a nullable int; a null or unresolved key leaves the
            // target property untouched.
            var fkvalue = (int?)fkproperty.FkProperty.GetValue(parentitem, null);
            object value = null;
            if (fkvalue != null)
                value = DataSource.GetItemById(fkproperty.Definition.CollectionName, (int)fkvalue);

            if (value == null)
                return;
            fkproperty.ItemProperty.SetValue(parentitem, value);
        }
        /// <summary>
        /// آیتم را همانند گتآیدنتیتی بر می گرداند با این تفاوت که در صورت معتبر نبودن آیتم در دیتابیس آیتمی جدید به عنوان پیش فرض بر می گرداند
        /// ضمنا به آیتم بازگشتی شماره شناسه را به شماره آیدنتیتی دیتابیس 
        /// چنانچه آیتم قبلا در پایگاه داده ذخیره نشده باشد افزوده می گردد
        /// </summary>
        /// <param name="item"></param>
        /// <param name="changeitem"></param>
        /// <returns></returns>
        public int GetItemIdentity(object item, out ChangeItem changeitem)
        {
            // An id of 0 marks an item that was never stored; it is queued as Added and the id
            // from the change entry is returned.
            var oldId = GetIdentity(item);
            changeitem = null;
            if (oldId == 0)
            {
                changeitem = Add((T)item);
                if (changeitem != null)
                    return changeitem.ItemId;
            }
            return GetIdentity(item);
        }
        /// <summary>
        /// سریال شناسه مدل را از پایگاه داده واکشی و تنظیم می کند
        /// عملیات بر روی آیتمهای موجود در حافظه سیستم انجام می شود
        /// (تا زمانی که چنین دستوری  روی آیتمها فراخوانی نشده باشد بر روی داده های واقعی تاثیری ندارد)
        /// </summary>
        /// <param name="item"></param>
        public int SetIdentitySequence(T item)
        {
            // Reserves the next value from the database sequence and writes it to the key property
            // in memory only; returns 0 when there is no key property or the sequence yields no
            // positive value.
            if (Configuration.PKProperty != null)
            {
                var newid = 0;
                newid = (int)DataSource.GetSequenceNumber(Configuration.CollectionName, DbConfiguration.IdentityColumn);
                if (newid > 0)
                {
                    Configuration.PKProperty.SetValue(item, newid);
                    return newid;
                }
            }
            return 0;
        }
        /// <summary>
        ///  مقدار سکوئنس بعدی را باز می گرداند
        /// </summary>
        /// <param name="sequenceName"></param>
        /// <returns></returns>
        public int GetSequence(string sequenceName)
        {
            return (int)DataSource.GetSequenceNumber(Configuration.CollectionName, sequenceName);
        }
        /// <summary>
        /// شی مورد نظر را در صورت وجود داشتن از پایگاه داده باز می گرداند
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object GetItemById(int id)
        {
            // Lookup order: id 0, then the current list, the all-items list (filled first if
            // LoadAllItems is set), the identity map, and finally a database read.
            if (id == 0)
                return default(T);
            ItemVersion<T> iv;
            if (CurrentList != null && CurrentList.ItemsById != null)
            {
                int index;
                if (CurrentList.ItemsById.TryGetValue(id, out index))
                    return CurrentList[index];
            }
            if (Configuration.LoadAllItems && AllItemsList == null)
                GetItems();
            if (AllItemsList != null && AllItemsList.ItemsById != null)
            {
                int index;
                if (AllItemsList.ItemsById.TryGetValue(id, out index))
                    return AllItemsList[index];
            }

            if (ItemsById.TryGetValue(id, out iv) && iv.Item != null)
                return iv.Item;

            // Built with the version it is read at, so a read of the set at that version does not
            // overwrite changes made to it since.
            long version;
            var data = DataSource.Read(Configuration.CollectionName, id, out version);
            if (!string.IsNullOrEmpty(data))
                return CreateInstance(data, id, true, version);

            return default(T);
        }
        /// <summary>
        /// ایجاد یک شی بر اساس داده های واکشی شده از پایگاه داده
        /// چنانچه دیتا دارای شماره شناسه باشد آیتم قبلا ایجاد شده در صورت وجود داشتن بازگردانده می شود
        /// </summary>
        /// <param name="data"></param>
        /// <param name="id"></param>
        /// <param name="load"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public T CreateInstance(string data, int id = 0, bool load = true, long version = 0)
        {
            // When the id is already cached the existing instance is reused, and it is overwritten
            // only if the incoming version is newer than the cached MaxDbTime.
            var item = default(T);
            if (ItemsById != null)
            {
                ItemVersion<T> iv;
                if (id > 0 && ItemsById.TryGetValue(id, out iv) && iv.Item != null)
                {
                    if (iv.MaxDbTime < version)
                    {
                        JsonConvert.PopulateObject(data, iv.Item, _updateSettings);
                        iv.Data = data;
                        // Kept, so the same stored version read again does not overwrite
                        // changes made to the instance since.
                        iv.MaxDbTime = version;
                    }
                    item = iv.Item;
                }
                else
                {
                    try
                    {
                        // JSON that cannot be deserialized produces a blank instance instead of an
                        // exception.
                        item = JsonConvert.DeserializeObject<T>(data);
                    }
                    catch
                    {
                        item = Activator.CreateInstance<T>();
                    }
                    // Items with an id of 0 are never added to the identity map, so each call
                    // returns a new object.
                    if (id > 0)
                        ItemsById[id] = new ItemVersion<T>() { Item = item, MaxDbTime = version, Data = data };
                }
            }
            // Relations are loaded even for cached instances, so this runs on every call.
            LoadItem(item, load);
            return item;
        }
        /// <summary>
        /// داده های خوانده شده از دیتابیس را برای آیتمهای قبلا خوانده شده پر می کند
        /// </summary>
        /// <param name="item"></param>
        /// <param name="data"></param>
        /// <param name="load"></param>
        /// <returns></returns>
        public T UpdateInstance(T item, string data, bool load = true)
        {
            // Fills the existing instance in place, with nulls included so fields cleared in the
            // database are cleared here too.
            JsonConvert.PopulateObject(data, item, _updateSettings);
            LoadItem(item, load);
            return item;
        }
        /// <summary>
        /// مقدار ویژگی پشتیببان را باز می گرداند
        /// </summary>
        /// <param name="item"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public object GetPropertyValue(T item, string propertyName)
        {
            return Configuration.GetPropertyValue(item, propertyName);
        }
        #endregion

        #region DataList

        /// <summary>
        /// آخرین لیستی که جستجو شده است
        /// </summary>
        public DataList<T> CurrentList { get; private set; }
        /// <summary>
        /// Holds the unfiltered list once it has been fetched; it may be the same object as
        /// CurrentList.
        /// </summary>
        public DataList<T> AllItemsList { get; private set; }
        /// <summary>
        /// بر اساس فیلتر آیتمهای مورد نظر را واکشی می کند
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private DataList<T> GetDataList(FilterContext context)
        {
            DataList<T> dl = null;
            var conditions = context?.GetCondition();
            bool getAll = false;
            // A missing context or an empty condition means "all items", and that list is cached
            // in AllItemsList.
            if (conditions == null)
            {
                conditions = ConditionCollection.GetEmpty();
                getAll = true;
            }
            else if (ConditionCollection.GetEmpty().Equals(conditions))
                getAll = true;
            // Choosing or creating a list happens under the lock, but reading its data happens
            // after the lock is released.
            lock (this)
            {
                if (AllItemsList != null && getAll == true)
                {
                    dl = AllItemsList;
                    CurrentList = dl;
                }
                else if (CurrentList == null || !CurrentList.CompareContext(conditions))
                {
                    dl = new DataList<T>(this, context) { CurrentCondition = conditions };
                    CurrentList = dl;
                    if (getAll)
                        AllItemsList = dl;
                    CurrentList = dl;
                }
                else
                    dl = CurrentList;
            }
            return dl;
        }
        /// <summary>
        /// بر اساس فیلتر مجموعه ساز آیتمهای مورد نظر را واکشی می نماید
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task<DataList<T>> GetItemsAsync(FilterContext context = null)
        {
            DataList<T> result = GetDataList(context);
            await result.ReadDataAsync();
            lock (this)
            {
                // MaxDbTime only moves forward and keeps the newest database time seen across all
                // reads.
                if (MaxDbTime < result.MaxDbTime)
                    MaxDbTime = result.MaxDbTime;
            }
            return result;
        }
        /// <summary>
        /// بر اساس فیلتر مجموعه ساز آیتمهای مورد نظر را واکشی می نماید
        /// از  ایره های غیرهمگام استفاده نمی کند
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public DataList<T> GetItems(FilterContext context = null)
        {
            DataList<T> dl = GetDataList(context);
            dl.ReadData();
            lock (this)
            {
                if (MaxDbTime < dl.MaxDbTime)
                    MaxDbTime = dl.MaxDbTime;
            }
            return dl;
        }
        #endregion

        #region Commit and Rollback

        /// <summary>
        /// Drops lists, pending changes, the identity map and the version high-water mark, so the
        /// next reads come entirely from the database.
        /// </summary>
        public void Refresh()
        {
            ClearCache();
            ClearChange();
            _itemsById = null;
            MaxDbTime = 0;
        }
        public void ClearCache()
        {
            CurrentList = null;
            AllItemsList = null;
        }
        public void ClearChange()
        {
            ChangeSet.Clear();
        }

        public System.Collections.Generic.IEnumerable<ChangeItem> GetEntries()
        {
            return ChangeSet.GetEntries();
        }
        /// <summary>
        /// تغییرات انجام شده در کش را به حالت قبل از تغییر باز می گرداند
        /// </summary>
        public void RollbackChangeItems()
        {
            // Pending changes are cleared even when an action throws; entries after the failing
            // one are never rolled back.
            try
            {
                foreach (var item in GetEntries())
                    item.RollbackAction?.Invoke();
            }
            catch
            {
                throw;
            }
            finally
            {
                ClearChange();
            }
        }

        /// <summary>
        /// تغییرات انجام شده در کش را تایید و اعمال می کند
        /// </summary>
        public void CommitChangeItems()
        {
            // Pending changes are cleared even when an action throws; entries after the failing
            // one are never committed.
            try
            {
                foreach (var item in GetEntries())
                    item.CommitAction?.Invoke();
            }
            catch
            {
                throw;
            }
            finally
            {
                ClearChange();
            }
        }
        #endregion

        #region InitializedConfiguration

        /// <summary>
        /// Used when filling existing instances; null values are included and lists are replaced,
        /// so they overwrite.
        /// </summary>
        JsonSerializerSettings _updateSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Include,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ContractResolver = new ModelUpdateContractResolver()
        };


        #endregion
    }
}
