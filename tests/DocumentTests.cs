/*
 * Sends invoices and stock movements as ';'-separated text lines over SOAP, then reads back with
 * DownloadData what the service stored and compares it field by field with what was sent. Each
 * test draws a random terminal number and filters every query by it, so rows of other tests in the
 * shared database are left out. The line builders fix every field except those a test varies.
 * Dates may come back in another text form as long as they parse to the same value.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

public class DocumentTests
{
    static readonly Random random = new Random();

    // headerLines in the order the service reads them: terminal, document type, series, serial, customer, date, ...
    static string[] Header(int terminal, int type) =>
        new[] { terminal.ToString(), type.ToString(), "5", "A", "Müşteri", "2026-12-01", "21", "3.78", "0", "24.78", "F", "12", "S1", "R1", "Açıklama", "true", "0", "0", "B1", "3" };

    /// <summary>
    /// The product code is the second field, and the fourth field, 10.5, is what the parse test
    /// turns into x.
    /// </summary>
    static string Detail(string product) => $"0;{product};2;10.5;1;0;0;0;0;18;0.5;21;20.5;0;1;0;0;0";

    /// <summary>
    /// The terminal is field 1, the line number field 5, the amount field 9 and the date field 15,
    /// which is the index AssertStored gets for these rows.
    /// </summary>
    static string StockLine(int terminal, int line, string amount) => $"0;{terminal};2;AB;100;{line};S1;L1;P{line};{amount};3.5;18;0;7;7;2026-12-02;Müşteri;4;0;0;0;0;0";

    // A stored row against the ';'-separated line it was sent as; the field at index date is compared as a date.
    static void AssertStored(string sent, string row, int date)
    {
        string[] fields = sent.Split(';'), stored = row.Split(';');
        // The date is compared as a value, then the stored text replaces it in the sent fields, so
        // every other field must match exactly. The row ends in ';' because DownloadData puts one
        // after each value.
        Assert.Equal(DateTime.Parse(fields[date], CultureInfo.InvariantCulture), DateTime.Parse(stored[date], CultureInfo.InvariantCulture));
        fields[date] = stored[date];
        Assert.Equal(string.Join(";", fields) + ";", row);
    }

    static void SaveInvoice(string[] details, string[] header) =>
        Assert.Equal("", Soap.Call("SaveInvoiceHeader", "detailLines", details, "headerLines", header).Value);

    [Fact]
    public void SaveInvoiceHeaderStoresTheInvoiceAndMarksItSent()
    {
        int terminal = random.Next();
        SaveInvoice(new[] { Detail("P1"), Detail("P2") }, Header(terminal, 1));
        string header = Soap.Rows("SELECT TERMINAL_ID, DOCUMENT_TYPE, DOCUMENT_SERIES, DOCUMENT_SERIAL, CUSTOMER_CODE, DOCUMENT_DATE, SUBTOTAL, VAT_TOTAL, " +
            "DISCOUNT_TOTAL, GENERAL_TOTAL, INVOICE_SERIES, INVOICE_NUMBER, STORE_CODE, RESPONSIBILITY_CODE, EXPLANATION, PRINTED, TEVKIFAT, OTV, " +
            "BELGE_NO, ADRES_NO FROM INVOICE_HEADER WHERE TERMINAL_ID = " + terminal).Single();
        // The header date is field 5, and the sent true is expected back as 1.
        AssertStored(string.Join(";", Header(terminal, 1)).Replace(";true;", ";1;"), header, 5);
        Assert.Equal(new[] { "True;" }, Soap.Rows("SELECT SENT_FLAG FROM INVOICE_HEADER WHERE TERMINAL_ID = " + terminal));
        // d.* begins with a column that the Substring drops, then a 0 or 1 numbering the lines in
        // the order sent, then the detail fields as sent.
        Assert.Equal(new[] { $"0;{Detail("P1")};", $"1;{Detail("P2")};" }, Soap.Rows("SELECT d.* FROM INVOICE_DETAILS d JOIN INVOICE_HEADER h ON h.ID = d.HEADER_ID " +
            $"WHERE h.TERMINAL_ID = {terminal} ORDER BY d.LINE_NUMBER").Select(row => row.Substring(row.IndexOf(';') + 1)));
    }

    [Fact]
    public void SendingAnInvoiceAgainReplacesItAndItsDetails()
    {
        int terminal = random.Next();
        SaveInvoice(new[] { Detail("P1"), Detail("P2") }, Header(terminal, 1));
        string first = Soap.Rows("SELECT ID FROM INVOICE_HEADER WHERE TERMINAL_ID = " + terminal).Single().TrimEnd(';');
        SaveInvoice(new[] { Detail("P3") }, Header(terminal, 1));
        Assert.Equal(new[] { "P3;" }, Soap.Rows($"SELECT d.PRODUCT_CODE FROM INVOICE_DETAILS d JOIN INVOICE_HEADER h ON h.ID = d.HEADER_ID WHERE h.TERMINAL_ID = {terminal}"));
        Assert.Equal(new[] { "1;" }, Soap.Rows("SELECT COUNT(*) FROM INVOICE_HEADER WHERE TERMINAL_ID = " + terminal));
        // The first header's ID has no details left, so the resend removed them instead of leaving
        // them behind.
        Assert.Equal(new[] { "0;" }, Soap.Rows("SELECT COUNT(*) FROM INVOICE_DETAILS WHERE HEADER_ID = " + first));
    }

    [Fact]
    public void SaveInvoiceHeaderOfType30StoresTheReceivingsWithTheirPaymentKind()
    {
        int terminal = random.Next();
        SaveInvoice(new[]
        {
            "7;0;Kredi Kartı;1234;0;Banka;Şube;2026-12-03;Ali;D1;AC1;50.5",
            "8;1;Senet;;1;;;2026-12-04;;;AC2;10",
            "9;2;Çek;;0;;;2026-12-05;;;AC3;20",
            "10;2;Başka;;0;;;2026-12-06;;;AC4;30"
        }, Header(terminal, 30));
        string[] rows = Soap.Rows("SELECT r.ID, r.LINE_NUMBER, r.DOCUMENT_TYPE, r.CARD_NO, r.DRAFT_TYPE, r.BANK, r.BRANCH, r.DRAW_DATE, r.DRAWER, r.DRAFT_NO, " +
            $"r.ACCOUNT_CODE, r.TOTAL FROM RECEIVING r JOIN INVOICE_HEADER h ON h.ID = r.HEADER_ID WHERE h.TERMINAL_ID = {terminal} ORDER BY r.LINE_NUMBER");
        // Four lines go in but three rows come back: the Çek line is not stored. The payment text
        // comes back as a number in the third field: Kredi Kartı as 1, Senet as 4 and Başka as 0.
        Assert.Equal(3, rows.Length);
        AssertStored("7;0;1;1234;0;Banka;Şube;2026-12-03;Ali;D1;AC1;50.5", rows[0], 7);
        AssertStored("8;1;4;;1;;;2026-12-04;;;AC2;10", rows[1], 7);
        AssertStored("10;2;0;;0;;;2026-12-06;;;AC4;30", rows[2], 7);
        Assert.Equal(new[] { "0;" }, Soap.Rows($"SELECT COUNT(*) FROM INVOICE_DETAILS d JOIN INVOICE_HEADER h ON h.ID = d.HEADER_ID WHERE h.TERMINAL_ID = {terminal}"));
    }

    [Fact]
    public void SaveStockMovementSentTwiceKeepsOneRowPerLine()
    {
        int terminal = random.Next();
        string[] lines = { StockLine(terminal, 0, "2"), StockLine(terminal, 1, "1.5") };
        Soap.Call("SaveStockMovement", "detailLines", lines);
        // Sending the same lines twice must still leave two rows, one per line number.
        Soap.Call("SaveStockMovement", "detailLines", lines);
        string[] rows = Soap.Rows("SELECT RETURN_TYPE, TERMINAL_ID, DOCUMENT_TYPE, DOCUMENT_SERIAL, DOCUMENT_NUMBER, LINE_NUMBER, STORE_ID, LOADING_STORE, PRODUCT_CODE, " +
            "AMOUNT, PRICE, VAT_RATE, DISCOUNT_TOTAL, LINE_TOTAL, LINE_NET_TOTAL, DOCUMENT_DATE, CUSTOMER_CODE, ADRES_NO, ISKONTO1, ISKONTO2, ISKONTO3, " +
            $"ISKONTO4, ISKONTO5 FROM STOCK_MOVEMENT WHERE TERMINAL_ID = {terminal} ORDER BY LINE_NUMBER");
        Assert.Equal(2, rows.Length);
        AssertStored(lines[0], rows[0], 15);
        AssertStored(lines[1], rows[1], 15);
    }

    [Fact]
    public void AFieldThatDoesNotParseFaultsAndStoresNothing()
    {
        int terminal = random.Next();
        Assert.ThrowsAny<Exception>(() => SaveInvoice(new[] { Detail("P1"), Detail("P2").Replace(";10.5;", ";x;") }, Header(terminal, 1)));
        Assert.ThrowsAny<Exception>(() => Soap.Call("SaveStockMovement", "detailLines", new[] { StockLine(terminal, 0, "2"), StockLine(terminal, 1, "x") }));
        // Both counts are 0 though the first line of each call was valid, so a failing line stores
        // nothing from its whole call.
        Assert.Equal(new[] { "0;0;" }, Soap.Rows($"SELECT (SELECT COUNT(*) FROM INVOICE_HEADER WHERE TERMINAL_ID = {terminal}), (SELECT COUNT(*) FROM STOCK_MOVEMENT WHERE TERMINAL_ID = {terminal})"));
    }
}
