/*
 * Writes three kinds of Excel request to a path: purchase list, RFQ and purchase order.
 */
using MileTo;

namespace MileTo;

public interface IPurchaseListExcelExporter
{
    void Export(string path, PurchaseListExcelRequest request);
    void ExportRfq(string path, PurchaseListRfqRequest request);
    void ExportPurchaseOrder(string path, PurchaseOrderExcelRequest request);
}
