/*
 * Serves select, insert, update and delete requests against in-memory DataCollection objects,
 * keeping one per CollectionDefinition. Each collection is created and loaded on first use and
 * cached in a dictionary guarded by a reader-writer lock. Each request method resolves its
 * collection through GetCollection. It then either reads a single item by Id or asks
 * DataBase.QueryOperation for a plan and lets the plan execute into the response. All four request
 * methods stamp start and end times and catch exceptions, returning Error with the exception
 * message instead of throwing. DataBase must be set before any call.
 */
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Cahcing
{
    public class CachingManager
    {
        /// <summary>
        /// Guards the collection dictionary. It uses the default no-recursion policy, so a thread
        /// that holds any of its locks must not call GetCollection again before releasing it.
        /// </summary>
        System.Threading.ReaderWriterLockSlim _collectionsReaderWriter = new System.Threading.ReaderWriterLockSlim();
        Dictionary<CollectionDefinition, DataCollection> _collections;
        public Db DataBase { get; set; }
        /// <summary>
        /// Created on first access under a double-checked lock on this instance; GetCollection then
        /// relies on _collectionsReaderWriter for lookups and additions.
        /// </summary>
        Dictionary<CollectionDefinition, DataCollection> Collections
        {
            get
            {
                if (_collections == null)
                {
                    lock (this)
                    {
                        if (_collections == null)
                        {
                            _collections = new Dictionary<CollectionDefinition, DataCollection>();
                        }
                    }
                }
                return _collections;
            }
        }

        /// <summary>
        /// Resolves the name through the database configuration; if the configuration returns null
        /// for it, the result is null.
        /// </summary>
        public DataCollection GetCollection(string collectionName)
        {
            return GetCollection(DataBase.Configuration.GetCollection(collectionName));
        }

        /// <summary>
        /// Returns the cached collection or creates and loads it. The fast path takes only a shared
        /// read lock. A miss swaps to the upgradeable lock, which one thread at a time may hold, so
        /// concurrent misses load a definition only once.
        /// </summary>
        public DataCollection GetCollection(CollectionDefinition collection)
        {
            if (collection == null)
            {
                return null;
            }
            DataCollection dataCollection;
            // Records which lock the outer finally must release: the plain read lock until it is
            // swapped for the upgradeable one.
            bool readerLock = true;
            try
            {
                _collectionsReaderWriter.EnterReadLock();
                if (Collections.TryGetValue(collection, out dataCollection))
                {
                    return dataCollection;
                }
                // A read lock cannot be upgraded, so it is released first; entering the write lock
                // while holding it would throw.
                _collectionsReaderWriter.ExitReadLock();
                readerLock = false;
                _collectionsReaderWriter.EnterUpgradeableReadLock();
                // Checked again because another thread may have added the collection between
                // releasing the read lock and getting the upgradeable one.
                if (Collections.TryGetValue(collection, out dataCollection))
                {
                    return dataCollection;
                }
                _collectionsReaderWriter.EnterWriteLock();
                try
                {
                    dataCollection = new DataCollection(this, collection);
                    // Loaded while the write lock blocks readers, and added only after Load
                    // returns; if Load throws, nothing is cached and a later call tries again.
                    dataCollection.Load();
                    Collections.Add(collection, dataCollection);
                    return dataCollection;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    _collectionsReaderWriter.ExitWriteLock();
                }

            }
            catch
            {
                throw;
            }
            finally
            {
                if (readerLock)
                {
                    _collectionsReaderWriter.ExitReadLock();
                }
                else
                {
                    _collectionsReaderWriter.ExitUpgradeableReadLock();
                }
            }
        }

        /// <summary>
        /// Parses id through its string form, so 42 or "42" finds item 42, while "abc" or 4.5
        /// returns null, as does an unknown collection.
        /// </summary>
        public DataItem GetItem(string collectionName, object id)
        {
            DataCollection dataCollection = GetCollection(collectionName);
            if (dataCollection != null)
            {
                int identity;
                if (int.TryParse(id.ToString(), out identity))
                {
                    return dataCollection.GetItem(identity);
                }
            }
            return null;
        }

        public SelectResponse GetItems(SelectRequest request)
        {
            // Status starts as Error, so a by-Id miss, or a plan that is missing or cannot
            // execute, comes back as Error without a message.
            SelectResponse response = new SelectResponse() { Request = request, Status = ResponseStatus.Error };
            try
            {
                response.StartTime = DateTime.Now;
                // Cache check: with a client time of 500 and a collection last updated at 480,
                // nothing is newer, so Success returns no items and echoes the client's time. A
                // client time of 0 skips this check.
                if (request.MaxDbTime > 0 && GetCollection(request.CollectionName).LastUpdateTime <= request.MaxDbTime)
                {
                    response.Status = ResponseStatus.Success;
                    response.MaxDbTime = request.MaxDbTime;
                    return response;
                }
                // A positive Id with GetById reads one item within the request's transaction;
                // otherwise the condition goes through a query plan.
                if (request.GetById && request.Id > 0)
                {
                    DataItem dataItem = GetCollection(request.CollectionName).GetItem(request.Id, request.TransactionId);
                    if (dataItem != null)
                    {
                        response.AddItem(dataItem);
                        response.Status = ResponseStatus.Success;
                        // The item is read as of the collection's last update, as a list read is.
                        response.MaxDbTime = GetCollection(request.CollectionName).LastUpdateTime;
                    }
                }
                else
                {
                    SearchRequest searchRequest = DataBase.QueryOperation.GetOperationPlan(request);
                    if (searchRequest != null && searchRequest.CanBeExecuted)
                    {
                        response.SearchRequest = searchRequest;
                        // The plan is handed the response to fill; only a true result marks
                        // Success.
                        if (searchRequest.PlanContext.Execute(response))
                        {
                            response.Status = ResponseStatus.Success;
                            // MaxDbTime only rises, so this replaces the time gathered from items
                            // only when the collection's time is newer.
                            response.MaxDbTime = searchRequest.PlanContext.Collection.LastUpdateTime;
                            if (request.MaxDbTime > 0)
                            {
                                // Given a client time, also returns the Ids the collection reports
                                // as changed since that time.
                                response.ChangedItems = searchRequest.PlanContext.Collection.GetChangeList(request.MaxDbTime);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.ErrorMessage = ex.Message;
            }
            finally
            {
                response.EndTime = DateTime.Now;
            }
            return response;
        }

        /// <summary>
        /// Inserts each string of request.Data and returns the new Ids; failures are logged through
        /// DataBase.Storage and returned as Error.
        /// </summary>
        public InsertResponse AddItem(InsertRequest request)
        {
            InsertResponse response = new InsertResponse();
            response.Request = request;
            response.StartTime = DateTime.Now;
            try
            {
                // Invalid means there is no request or no data strings.
                if (!response.RequestValid())
                {
                    response.Status = ResponseStatus.NotValid;
                }
                else
                {
                    // If no collection is found, the loop is skipped and the response still
                    // reports Success with no Ids.
                    var collection = GetCollection(DataBase.Configuration.GetCollection(request.CollectionName));
                    if (collection != null)
                    {
                        foreach (string item in request.Data)
                        {
                            response.AddItem(collection.AddItem(item, request));
                        }
                    }
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                DataBase.Storage.LogException(ex);
                response.Status = ResponseStatus.Error;
                response.ErrorMessage = ex.Message;
            }
            finally
            {
                response.EndTime = DateTime.Now;
            }
            return response;
        }

        /// <summary>
        /// Updates the item chosen by Id, or the items found by a query plan, through the
        /// collection's UpdateItem delegate, counting them in the response.
        /// </summary>
        public PRISAREN.Common.Communication.Response.UpdateResponse Update(UpdateRequest request)
        {
            UpdateResponse response = new UpdateResponse();
            response.Request = request;
            response.Status = PRISAREN.Common.Communication.Response.ResponseStatus.Error;
            response.StartTime = DateTime.Now;
            try
            {
                if (request.GetById && request.Id > 0)
                {
                    var collection = GetCollection(request.CollectionName);
                    DataItem item = collection.GetItem(request.Id, request.TransactionId);
                    if (item != null)
                    {
                        // Must be set before AddItem, which calls UpdateItem immediately.
                        response.UpdateItem = collection.UpdateItem;
                        response.AddItem(item);
                    }
                    // Success even when the Id is not found; UpdateCount then stays 0.
                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    SearchRequest searchRequest = DataBase.QueryOperation.GetOperationPlan(request);
                    if (searchRequest != null && searchRequest.CanBeExecuted)
                    {
                        response.SearchRequest = searchRequest;
                        // Attached before Execute so that items the plan hands to the response can
                        // be updated.
                        response.UpdateItem = searchRequest.PlanContext.Collection.UpdateItem;
                        if (searchRequest.PlanContext.Execute(response))
                        {
                            response.Status = ResponseStatus.Success;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataBase.Storage.LogException(ex);
                response.Status = ResponseStatus.Error;
                response.ErrorMessage = ex.Message;
            }
            finally
            {
                response.EndTime = DateTime.Now;
            }
            return response;
        }

        /// <summary>
        /// Deletes by Id or by query plan in the same way Update works, using the collection's
        /// DeleteItem delegate.
        /// </summary>
        public DeleteResponse Delete(DeleteRequest request)
        {
            DeleteResponse response = new DeleteResponse();
            response.Request = request;
            response.Status = ResponseStatus.Error;
            response.StartTime = DateTime.Now;
            try
            {
                if (request.GetById && request.Id > 0)
                {
                    var collection = GetCollection(request.CollectionName);
                    DataItem item = collection.GetItem(request.Id, request.TransactionId);
                    if (item != null)
                    {
                        // Attached before the item is added, in the same order Update uses.
                        response.DeleteItem = collection.DeleteItem;
                        response.AddItem(item);
                    }
                    // Reported as Success whether or not the Id was found.
                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    SearchRequest searchRequest = DataBase.QueryOperation.GetOperationPlan(request);
                    if (searchRequest.CanBeExecuted)
                    {
                        response.DeleteItem = searchRequest.PlanContext.Collection.DeleteItem;
                        if (searchRequest.PlanContext.Execute(response))
                        {
                            response.Status = ResponseStatus.Success;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DataBase.Storage.LogException(ex);
                response.ErrorMessage = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            finally
            {
                response.EndTime = DateTime.Now;
            }
            return response;
        }

        /// <summary>
        /// Drops every cached collection; the next GetCollection for a definition creates and loads
        /// it again.
        /// </summary>
        public void Clear()
        {
            Collections.Clear();
        }
    }
}
