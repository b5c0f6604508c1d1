namespace ERP.Model.Framework
{
    /// <summary>
    /// State of an order, a check or a check line. Values are stored as numbers, so they must not
    /// change. Names that the services use for one state are aliases of one value.
    /// </summary>
    public enum OrderStatus
    {
        Undefined = 0,
        // New and editable: set as OPEN (OrderServiceBase), read as Open, Editable, Created, Active.
        OPEN = 1,
        Open = OPEN,
        Editable = OPEN,
        Created = OPEN,
        Active = OPEN,
        WaitingSummary = 2,
        Preparing = 3,
        // Completed: set as Completed (sales) and Complated (checks), printable as FINAL.
        Completed = 4,
        Complated = Completed,
        FINAL = Completed,
        SUMMARY = 5,
        // Completed on account and not yet paid: set as PackageOut, read as Invoiced and PaymentProcessing.
        PackageOut = 6,
        Invoiced = PackageOut,
        PaymentProcessing = PackageOut,
        Paid = 7,
        // Set as Canceled (checks, check lines) and Cancelled (sales orders).
        Canceled = 8,
        Cancelled = Canceled
    }

    /// <summary>
    /// How an order or a payment is paid.
    /// </summary>
    public enum PaymentType
    {
        // No type: read as Undefined (PaymentService), the filters' empty value is None.
        Undefined = 0,
        None = Undefined,
        Cash = 1,
        // Credit card: set as CreditCard on check payments, read as Card by the check report.
        Card = 2,
        CreditCard = Card,
        ContactlessCard = 3,
        POS = 4,
        // Sale on account: set as Account on sales orders, read as OnTrust by the credit report.
        OnTrust = 5,
        Account = OnTrust,
        Promissory = 6,
        Tick = 7
    }

    /// <summary>
    /// Kind of a stock or card transaction. 0 is left free: it is the filters' empty value.
    /// </summary>
    public enum TransactionType
    {
        // Stock entry: set as Purchasing (StockService), read as Input (stock report).
        Input = 1,
        Purchasing = Input,
        // Stock exit: set as Sales (StockService), read as Exit (sales report).
        Exit = 2,
        Sales = Exit,
        StockReNew = 3,
        Payment = 4
    }

    /// <summary>
    /// State of an inventory check.
    /// </summary>
    public enum InventoryCheckStatus
    {
        Belirsiz = 0,
        // Not yet approved: deletable while Yeni, editable while Begin.
        Begin = 1,
        Yeni = Begin,
        Approved = 2
    }

    /// <summary>
    /// Kind of an inventory check.
    /// </summary>
    public enum InventoryCheckType
    {
        Belirsiz = 0,
        Daily = 1
    }

    /// <summary>
    /// State of a stock transfer.
    /// </summary>
    public enum StockTransferStatus
    {
        Belirsiz = 0,
        // Being prepared: deletable while Hazırlanıyor, editable while Begin.
        Begin = 1,
        Hazırlanıyor = Begin,
        // Moved: set when the transfer is started (StockTransferService), no longer editable.
        Completed = 2
    }
}
