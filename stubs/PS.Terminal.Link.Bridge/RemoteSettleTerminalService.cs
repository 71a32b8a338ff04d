// Stand-in for the PS Terminal Link remote-settle bridge: the service types that RenleVik's callback uses, nothing more.
namespace PS.Terminal.Link.Bridge.RemoteSettleTerminalService
{
    public enum Confirmation { Accepted, Rejected }

    public enum ReceiptType { Customer }

    public enum ContentType { LineItem, Image, Graphic }

    public enum GraphicType { BlankLine, RuleLine }

    public enum TransactionResponse { Ok, OkButUnconfirmed, Declined }

    public class RemoteStationListRequest
    {
        public string ClerkID { get; set; }
    }

    public class RemoteStationList
    {
        public string[] Stations { get; set; }
    }

    public class RemoteStationLockRequest
    {
        public string StationID { get; set; }
        public string TerminalId { get; set; }
    }

    public class RemoteStationBillResponse
    {
        public int Amount { get; set; }
        public string Currency { get; set; }
        public Confirmation Confirmation { get; set; }
    }

    public class ReceiptRequest
    {
        public string TerminalId { get; set; }
    }

    public class Receipt
    {
        public ReceiptType Type { get; set; }
        public LineItem[] Lines { get; set; }
    }

    public class LineItem
    {
        public int SortOrderId { get; set; }
        public int LineID { get; set; }
        public ContentType ContentType { get; set; }
        public string Text { get; set; }
        public GraphicType GraphicType { get; set; }
    }

    public class TransactionFinalize
    {
        public string TerminalId { get; set; }
        public TransactionResponse Status { get; set; }
        public bool IsSplitBill { get; set; }
        public SplitBillTransaction[] SplitBillTransactions { get; set; }
        public int OriginalAmount { get; set; }
        public int UnpaidAmount { get; set; }
        public int GratuityAmount { get; set; }
    }

    public class SplitBillTransaction
    {
        public int Amount { get; set; }
        public int GratuityAmount { get; set; }
        public string PaymentType { get; set; }
    }
}
