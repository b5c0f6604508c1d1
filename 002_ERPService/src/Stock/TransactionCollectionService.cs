/*
 * Lists stock transactions read-only and adds a command that checks each stock item's history for
 * consistency. The command fetches every transaction, groups them by StockItemId, walks each group
 * in Id order and passes each transaction with the StockAmount of the one after it to
 * TransactionValid. The last transaction in a group is checked against the item's current Amount.
 * TransactionValid compares that figure with the level given by the transaction's own StockAmount
 * and Amount.
 */
namespace ERP.Service.Stock
{
    using ERP.Model.Framework;
    using ERP.Model.Stock;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    public class TransactionCollectionService : CollectionServiceBase<StockTransaction, EntityServiceBase<StockTransaction>>
    {
        #region Overrides
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeAddNewItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeEditItem { get { return false; } }
        #endregion

        #region Permissions

        /// <summary>
        /// Visible only to the BD_B or BD_K packages with the RayonManagement module, as decided by
        /// ActionAllowed.
        /// </summary>
        [Permission(AvailablePackages = "BD_B,BD_K", Modul = "RayonManagement")]
        public bool ShelfCellVisible { get { return ActionAllowed("ShelfCellVisible"); } }

        #endregion
        #region Properties
        public List<TransactionType> TransactionTypes
        {
            get { return DataSource.TransactionTypes; }
        }
        #endregion

        #region Commands
        private ICommand _analyseTransactionsCommand;
        public ICommand AnalyseTransactionsCommand
        {
            get
            {
                if (_analyseTransactionsCommand == null)
                {
                    _analyseTransactionsCommand = new RelayCommand(p =>
                    {
                        var transactions = DataSource.Transactions.GetItems(null);
                        transactions.OrderBy(t => t.StockItemId).OrderBy(t => t.Id);
                        var itemTransactions = new Dictionary<int, List<StockTransaction>>();
                        for (int i = 0; i < transactions.Count; i++)
                        {
                            // Null entries and ids of zero or less are left out, so they are never
                            // checked.
                            if (transactions[i] != null && transactions[i].StockItemId > 0)
                            {
                                List<StockTransaction> trs;
                                if (!itemTransactions.TryGetValue(transactions[i].StockItemId, out trs))
                                {
                                    trs = new List<StockTransaction>();
                                    itemTransactions.Add(transactions[i].StockItemId, trs);
                                }
                                trs.Add(transactions[i]);
                            }
                        }
                        foreach (var trs in itemTransactions.Values)
                        {
                            StockTransaction lastTransaction = null;
                            // Sorting by Id puts each item's transactions in sequence, so the next
                            // transaction's StockAmount is the level compared with this one.
                            foreach (var transaction in trs.OrderBy(t => t.Id))
                            {
                                if (lastTransaction != null)
                                {
                                    if (transaction.StockItemId == lastTransaction.StockItemId)
                                    {
                                        TransactionValid(lastTransaction, transaction.StockAmount);
                                    }
                                }
                                lastTransaction = transaction;
                            }
                            if (lastTransaction != null)
                            {
                                // The last transaction has no successor, so the item's current
                                // Amount is used as the following level.
                                TransactionValid(lastTransaction, lastTransaction.StockItem.Amount);
                            }
                        }
                    });
                }
                return _analyseTransactionsCommand;
            }
        }

        private void TransactionValid(StockTransaction transaction, decimal amount)
        {
            // A negative level is not compared.
            if (amount < 0)
            {
                return;
            }
            // StockReNew lowers the level by Amount and every other type raises it: a non-renew
            // transaction with StockAmount 10 and Amount 5 matches a following level of 15, while
            // a StockReNew with the same figures matches 5.
            if (transaction.Type == TransactionType.StockReNew)
            {
                if (transaction.StockAmount - transaction.Amount == amount)
                {
                    return;
                }
            }
            else
            {
                if (transaction.StockAmount + transaction.Amount == amount)
                {
                    return;
                }
            }
        }
        #endregion
    }
}
