/*
 * Runs the service's data calls against the running service, from raw SQL answers to the next
 * document number and the sent mark. Seed rows go in as plain INSERTs through DownloadData, each
 * under a fresh series, so rows that other tests leave in the shared database do not match.
 */
using System;
using Xunit;

public class DataTests
{
    static int MaxEvrakNo(int tip, string seri, int programid) => int.Parse(Soap.Call("MaxEvrakNo", "tip", tip, "seri", seri, "programid", programid).Value);

    static string NewSeries() => Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void DownloadDataAnswersEachValueFollowedBySemicolon() =>
        Assert.Equal(new[] { "1;a;;2.5;", "2;ı;b;0;" }, Soap.Rows("SELECT 1, 'a', NULL, 2.5 UNION ALL SELECT 2, 'ı', 'b', 0"));

    [Fact]
    public void DownloadDataNoSplitAnswersTheFirstColumn() =>
        Assert.Equal(new[] { "a;b", "c" }, Soap.Strings(Soap.Call("DownloadDataNoSplit", "sql", "SELECT 'a;b', 1 UNION ALL SELECT 'c', 2")));

    [Fact]
    public void BadSqlAnswersAFaultWithTheErrorAndTheNextCallIsServed()
    {
        Assert.Contains("no such table: NOWHERE", Assert.ThrowsAny<Exception>(() => Soap.Rows("SELECT * FROM NOWHERE")).Message);
        Assert.Equal(new[] { "1;" }, Soap.Rows("SELECT 1"));
    }

    [Fact]
    public void MaxEvrakNoAnswersOneWhereNoRowMatches()
    {
        for (int programid = 0; programid <= 1; programid++)
            for (int tip = 0; tip <= 4; tip++)
                Assert.Equal(1, MaxEvrakNo(tip, NewSeries(), programid));
    }

    [Fact]
    public void MaxEvrakNoCountsOnlyTheRowsOfItsSeriesAndDocumentKind()
    {
        string seri = NewSeries();
        Soap.Rows($"INSERT INTO CARI_HESAP_HAREKETLERI VALUES (0, 6, 0, 63, '{seri}', 7); " +
             $"INSERT INTO CARI_HESAP_HAREKETLERI VALUES (1, 0, 0, 1, '{seri}', 40); " +
             $"INSERT INTO CARI_HESAP_HAREKETLERI VALUES (0, 6, 0, 63, '{NewSeries()}', 90)");
        // The expected 8 is the first row's 7 plus one and 41 is the second row's 40 plus one for
        // tip 2. Tip 3 gives 1 because neither row counts, and the other series' 90 never counts.
        Assert.Equal(8, MaxEvrakNo(0, seri, 0));
        Assert.Equal(41, MaxEvrakNo(2, seri, 0));
        Assert.Equal(1, MaxEvrakNo(3, seri, 0));
    }

    [Fact]
    public void MaxEvrakNoReadsTheTablesOfProgram1()
    {
        string seri = NewSeries();
        Soap.Rows($"INSERT INTO PW_001_001_SHAREKET VALUES ('{seri}', 12)");
        Assert.Equal(13, MaxEvrakNo(4, seri, 1));
    }

    [Fact]
    public void AktarimSonlandirMarksTheInvoiceSent()
    {
        // SCOPE_IDENTITY gives the new header's ID, and TrimEnd drops the ';' that DownloadData
        // puts after it.
        string id = Soap.Rows("INSERT INTO INVOICE_HEADER (SENT_FLAG) VALUES (0); SELECT SCOPE_IDENTITY()")[0].TrimEnd(';');
        Soap.Call("AktarimSonlandir", "headerId", id);
        Assert.Equal(new[] { "True;" }, Soap.Rows("SELECT SENT_FLAG FROM INVOICE_HEADER WHERE ID = " + id));
    }
}
