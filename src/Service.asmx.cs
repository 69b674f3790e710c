/*
 * Exposes a SOAP web service that terminals use for two jobs: exchanging files in an ONLINE
 * subfolder of a configured work folder, and moving business data in and out of a SQL Server
 * database. The file methods build each path from the work folder plus a name checked by
 * OnlineFileName. They report failures as null, 0, an empty string or an error text rather than
 * throwing. The save methods take records as arrays of semicolon-separated strings whose meaning
 * is fixed by position, parse them with the server's current culture and write them in one
 * transaction per call. The download and numbering methods read data back, either as rows of a
 * query or as the next free document number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Data;
using System.ServiceProcess;
using System.Configuration;

namespace MyService
{
    /// <summary>
    /// Every database method opens its own connection from ConStr and closes it before returning.
    /// No connection or transaction is kept between calls, so the methods do not depend on being
    /// called in a set order.
    /// </summary>
    [WebService(Namespace = "WGTONLINE")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Root folder for file exchange, read from the WorkGroupKlasoru app setting. Every file
        /// method appends \ONLINE\ to it. If the setting is absent the value is null, and the
        /// concatenations below then yield a path that starts with \ONLINE\.
        /// </summary>
        private string workfolder = System.Configuration.ConfigurationManager.AppSettings["WorkGroupKlasoru"];
        /// <summary>
        /// Read from the CnnString entry when the service object is built. If that entry is
        /// missing, ConnectionStrings returns null and construction fails before any method runs.
        /// </summary>
        private string ConStr = System.Configuration.ConfigurationManager.ConnectionStrings["CnnString"].ConnectionString;

        /// <summary>
        /// Returns the whole file as one byte array. It returns null when the name is rejected, the
        /// file does not exist or any read error occurs, so a null alone does not tell the caller
        /// which case happened. GetLenght and CreateCheckSum take the same name, so a client can
        /// check the transfer against them.
        /// </summary>
        [WebMethod]
        public byte[] DownloadFile(string filename)
        {
            try
            {
                byte[] bytefile = null;
                // OnlineFileName throws for a name that has a folder part, and the catch below
                // turns that into null as well.
                string path = workfolder + "\\ONLINE\\" + OnlineFileName(filename);
                if (System.IO.File.Exists(path))
                {
                    using (System.IO.Stream mystream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // Convert.ToInt32 throws OverflowException for a file of 2 GB or more,
                        // which also ends in the null return.
                        int lenght = System.Convert.ToInt32(mystream.Length);
                        bytefile = new byte[lenght];
                        mystream.Read(bytefile, 0, lenght);
                        mystream.Close();
                    }
                }
                return bytefile;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the file size in bytes by reading only the stream length, not the content. A
        /// missing file, a rejected name, an error and a truly empty file all return 0.
        /// </summary>
        [WebMethod]
        public int GetLenght(string filename)
        {

            int lenght = 0;
            try
            {
                string path = workfolder + "\\ONLINE\\" + OnlineFileName(filename);
                if (System.IO.File.Exists(path))
                {
                    using (System.IO.Stream mystream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // A length above Int32.MaxValue throws here and is reported as 0 too.
                        lenght = System.Convert.ToInt32(mystream.Length);
                        mystream.Close();
                    }
                }
                return lenght;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Computes the MD5 hash of the file and returns it as 32 lowercase hex characters, which a
        /// client can compare with its own hash of the downloaded bytes. A missing file gives an
        /// empty string, the same as an error, because sb is still empty when it is returned.
        /// </summary>
        [WebMethod]
        public string CreateCheckSum(string filename)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            try
            {
                string path = workfolder + "\\ONLINE\\" + OnlineFileName(filename);
                if (System.IO.File.Exists(path))
                {
                    using (System.IO.Stream mystream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // The stream overload of ComputeHash reads to the end in blocks, so a
                        // large file is hashed without being loaded whole into memory.
                        byte[] hash = md5.ComputeHash(mystream);
                        for (int i = 0; i < hash.Length; i++)
                        {
                            // x2 writes each byte as two lowercase hex digits with a leading zero:
                            // 10 becomes 0a and 255 becomes ff. The 16 hash bytes therefore always
                            // give 32 characters.
                            sb.Append(hash[i].ToString("x2"));
                        }
                        mystream.Close();
                    }
                }
                return sb.ToString();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Lists the files directly inside the ONLINE folder; subfolders are not included. Returns
        /// null if the folder is missing or cannot be read, and an empty array if it holds no
        /// files.
        /// </summary>
        [WebMethod]
        public string[] ListFiles()
        {
            try
            {
                string workFilefolder = workfolder + "\\ONLINE\\";
                string[] files = System.IO.Directory.GetFiles(workFilefolder);
                
                for (int x = 0; x < files.Length; x++)
                {
                    // Paths are cut to bare names so they can be passed back unchanged to
                    // DownloadFile, GetLenght or CreateCheckSum, which reject names with a folder
                    // part.
                    files[x] = System.IO.Path.GetFileName(files[x]);
                }
                return files;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes the received bytes into the ONLINE folder under the given name and returns OK.
        /// lenght is the size the sender says it sent. If it differs from the received array,
        /// nothing is written and the reply gives both sizes. Any other failure, including a
        /// rejected name or a null array, returns the exception message, so a caller should treat
        /// any reply other than OK as a failure.
        /// </summary>
        [WebMethod]
        public string UploadFile(byte[] f, string fileName, int lenght)
        {
            try
            {
                // Example: a client sends 1000 bytes and passes 1000. If only 998 arrive, the file
                // is not touched and the reply shows Gönderilen:998 and Olması Gereken:1000.
                if (f.Length == lenght)
                {
                    string workFilefolder = workfolder + "\\ONLINE\\";
                    if (!System.IO.Directory.Exists(workFilefolder))
                    {
                        // The folder is created on the first upload, so ListFiles and the read
                        // methods work from then on, even on a fresh work folder.
                        System.IO.Directory.CreateDirectory(workFilefolder);
                    }

                    System.IO.MemoryStream ms = new System.IO.MemoryStream(f);
                    // FileMode.Create replaces an existing file of the same name, so a second
                    // upload overwrites the file instead of appending to it.
                    using (System.IO.FileStream fs = new System.IO.FileStream(workFilefolder + OnlineFileName(fileName), System.IO.FileMode.Create))
                    {
                        ms.WriteTo(fs);
                        ms.Close();
                        fs.Close();
                        fs.Dispose();
                    }
                    return "OK";
                }
                else { return string.Format("Boyut Hatası=Gönderilen:{0} -Olması Gereken:{1}", f.Length, lenght); }

            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        
        // A terminal names a file of the ONLINE folder; a name with a folder in it would reach outside that folder.
        string OnlineFileName(string filename)
        {
            // Path.GetFileName keeps only the part after the last separator. For a bare name like
            // data.zip it returns the input unchanged. For sub\data.zip or ..\data.zip it returns
            // data.zip, and the mismatch throws.
            if (System.IO.Path.GetFileName(filename) != filename)
                throw new ArgumentException("Dosya Adı Hatası=" + filename);
            return filename;
        }

        /// <summary>
        /// Returns its argument unchanged. Each Decimal.Parse in SaveInvoiceHeader goes through it,
        /// and the parse itself uses the server's current culture for the decimal separator.
        /// </summary>
        string Cnv(string deger)
        {
            return deger;
        }

        /// <summary>
        /// Saves one document from a terminal. headerLines holds 20 positional header fields, and
        /// detailLines holds one semicolon-separated line per item or per payment. Inside one
        /// transaction it removes a header found for the same terminal, document type and series
        /// together with its detail rows, inserts the new header through INVOICE_HEADER_INS and
        /// then inserts the lines. After the commit it marks the header as sent. It returns an
        /// empty string on success, and parse and database errors reach the caller as exceptions.
        /// </summary>
        [WebMethod]
        public string SaveInvoiceHeader(string[] detailLines, string[] headerLines)
        {
            using (SqlConnection cnn = new SqlConnection(ConStr))
            {
                // Exceptions from parsing or SQL before the commit block are not caught here. They
                // leave the transaction open, and disposing the connection in finally rolls it
                // back, so no partial document remains.
                try
                {
                    cnn.Open();
                    // All three commands are enlisted in this transaction, because SqlClient
                    // refuses to run a command on a connection with a pending transaction unless
                    // the command's Transaction is set.
                    SqlTransaction tra = cnn.BeginTransaction();
                    SqlCommand detailCommand = new SqlCommand("INVOICE_DETAILS_INS", cnn);
                    SqlCommand headerCommand = new SqlCommand("INVOICE_HEADER_INS", cnn);

                    headerCommand.CommandType = CommandType.StoredProcedure;
                    detailCommand.CommandType = CommandType.StoredProcedure;

                    headerCommand.Transaction = tra;
                    detailCommand.Transaction = tra;
                    // Looks for the header this terminal saved earlier for the same type and
                    // series, so that a resent document replaces it instead of adding a second
                    // copy.
                    SqlCommand delCommand = new SqlCommand("SELECT  TOP 1 isnull(ID,-1) FROM INVOICE_HEADER WHERE (TERMINAL_ID = @TERMINAL_ID) AND (DOCUMENT_TYPE = @DOCUMENT_TYPE) AND (DOCUMENT_SERIES = @DOCUMENT_SERIES)", cnn);
                    delCommand.Transaction = tra;
                    delCommand.Parameters.Add("@TERMINAL_ID", SqlDbType.Int).Value = int.Parse(headerLines[0]);
                    delCommand.Parameters.Add("@DOCUMENT_TYPE", SqlDbType.TinyInt).Value = byte.Parse(headerLines[1]);
                    delCommand.Parameters.Add("@DOCUMENT_SERIES", SqlDbType.Int).Value = int.Parse(headerLines[2]);
                    int oldid = Convert.ToInt32(delCommand.ExecuteScalar());
                    if (oldid != -1)
                    {
                        // The lookup parameters are cleared and @id is added once. Both DELETE
                        // statements below reuse that one parameter, so the header and its details
                        // are removed by the same ID.
                        delCommand.Parameters.Clear();
                        delCommand.CommandText = "DELETE FROM INVOICE_HEADER WHERE ID=@id";
                        delCommand.Parameters.Add("@id", SqlDbType.Int).Value = oldid;
                        delCommand.ExecuteNonQuery();

                        delCommand.CommandText = "DELETE FROM INVOICE_DETAILS WHERE HEADER_ID=@id";
                        delCommand.ExecuteNonQuery();
                    }

                    // @ID is an output parameter filled by the stored procedure. Its value after
                    // execution links every detail row to the new header.
                    headerCommand.Parameters.Add("@ID", SqlDbType.Int).Direction = ParameterDirection.Output;
                    // Both dates come from the server clock. SAVED_FLAG and SENT_FLAG start false,
                    // and SENT_FLAG is set to 1 later by AktarimSonlandir, after the commit.
                    headerCommand.Parameters.Add("@CREATE_DATE", SqlDbType.DateTime).Value = DateTime.Now;
                    headerCommand.Parameters.Add("@UPDATE_DATE", SqlDbType.DateTime).Value = DateTime.Now;
                    headerCommand.Parameters.Add("@SAVED_FLAG", SqlDbType.Bit).Value = false;
                    headerCommand.Parameters.Add("@SENT_FLAG", SqlDbType.Bit).Value = false;
                    // headerLines indices 0 to 19 map to fixed columns. An array shorter than 20
                    // throws IndexOutOfRangeException, and nothing is committed.
                    headerCommand.Parameters.Add("@TERMINAL_ID", SqlDbType.Int).Value = int.Parse(headerLines[0]);
                    headerCommand.Parameters.Add("@DOCUMENT_TYPE", SqlDbType.TinyInt).Value = byte.Parse(headerLines[1]);
                    headerCommand.Parameters.Add("@DOCUMENT_SERIES", SqlDbType.Int).Value = int.Parse(headerLines[2]);
                    headerCommand.Parameters.Add("@DOCUMENT_SERIAL", SqlDbType.NVarChar, 6).Value = headerLines[3];
                    headerCommand.Parameters.Add("@CUSTOMER_CODE", SqlDbType.NVarChar, 25).Value = headerLines[4];
                    // DateTime.Parse and Decimal.Parse follow the server's current culture. The
                    // terminal must therefore format dates and decimals the way the server reads
                    // them, for example 12,50 versus 12.50.
                    headerCommand.Parameters.Add("@DOCUMENT_DATE", SqlDbType.DateTime).Value = DateTime.Parse(headerLines[5]);
                    headerCommand.Parameters.Add("@SUBTOTAL", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[6]));
                    headerCommand.Parameters.Add("@VAT_TOTAL", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[7]));
                    headerCommand.Parameters.Add("@DISCOUNT_TOTAL", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[8]));
                    headerCommand.Parameters.Add("@GENERAL_TOTAL", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[9]));
                    headerCommand.Parameters.Add("@INVOICE_SERIES", SqlDbType.NVarChar, 6).Value = headerLines[10];
                    headerCommand.Parameters.Add("@INVOICE_NUMBER", SqlDbType.Int).Value = int.Parse(headerLines[11]);
                    headerCommand.Parameters.Add("@DESCRIPTION", SqlDbType.NVarChar, 4000).Value = "";
                    headerCommand.Parameters.Add("@STORE_CODE", SqlDbType.NVarChar, 25).Value = headerLines[12];
                    headerCommand.Parameters.Add("@RESPONSIBILITY_CODE", SqlDbType.NVarChar, 25).Value = headerLines[13];
                    headerCommand.Parameters.Add("@EXPLANATION", SqlDbType.NVarChar, 250).Value = headerLines[14];
                    // Boolean.Parse accepts True or False in any letter case, and throws for
                    // anything else, such as 1 or 0.
                    headerCommand.Parameters.Add("@PRINTED", SqlDbType.TinyInt).Value = Boolean.Parse(headerLines[15]);
                    headerCommand.Parameters.Add("@TEVKIFAT", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[16]));
                    headerCommand.Parameters.Add("@OTV", SqlDbType.Float).Value = Decimal.Parse(Cnv(headerLines[17]));
                    headerCommand.Parameters.Add("@BELGE_NO", SqlDbType.VarChar).Value = headerLines[18];
                    headerCommand.Parameters.Add("@ADRES_NO", SqlDbType.Int).Value = headerLines[19];

                    headerCommand.ExecuteNonQuery();

                    int headerid = Convert.ToInt32(headerCommand.Parameters["@ID"].Value);

                    // Document type 30 takes the payment branch, which writes RECEIVING rows;
                    // every other type writes invoice detail rows. The test compares text, so a
                    // header sent as 030 parses to 30 above but still takes the detail branch.
                    if (headerLines[1] != "30")
                    {
                        #region Satın alma Hareketleri Tablosu
                        // Parameters are created once and only their values change per line, so
                        // the same command runs once for each line.
                        detailCommand.Parameters.Add("@HEADER_ID", SqlDbType.Int).Value = headerid;
                        detailCommand.Parameters.Add("@LINE_NUMBER", SqlDbType.SmallInt);
                        detailCommand.Parameters.Add("@PROMO_ID", SqlDbType.Int);
                        detailCommand.Parameters.Add("@PRODUCT_CODE", SqlDbType.NVarChar, 25);
                        detailCommand.Parameters.Add("@AMOUNT", SqlDbType.Float);
                        detailCommand.Parameters.Add("@PRICE", SqlDbType.Float);
                        detailCommand.Parameters.Add("@DISCOUNT_RATE_1", SqlDbType.Float);
                        detailCommand.Parameters.Add("@DISCOUNT_RATE_2", SqlDbType.Float);
                        detailCommand.Parameters.Add("@DISCOUNT_RATE_3", SqlDbType.Float);
                        detailCommand.Parameters.Add("@DISCOUNT_RATE_4", SqlDbType.Float);
                        detailCommand.Parameters.Add("@DISCOUNT_RATE_5", SqlDbType.Float);
                        detailCommand.Parameters.Add("@VAT_RATE", SqlDbType.Int);
                        detailCommand.Parameters.Add("@DISCOUNT_TOTAL", SqlDbType.Float);
                        detailCommand.Parameters.Add("@LINE_TOTAL", SqlDbType.Float);
                        detailCommand.Parameters.Add("@LINE_NET_TOTAL", SqlDbType.Float);
                        detailCommand.Parameters.Add("@CURRENCY", SqlDbType.Int);
                        detailCommand.Parameters.Add("@CURRENCY_RATE", SqlDbType.Float);
                        detailCommand.Parameters.Add("@TEVKIFAT_TURU", SqlDbType.Int);
                        detailCommand.Parameters.Add("@TEVKIFAT_TUTARI", SqlDbType.Float);
                        detailCommand.Parameters.Add("@OTV_TUTARI", SqlDbType.Float);

                        // An empty detailLines array leaves the header with no details.
                        for (int i = 0; i < detailLines.Length; i++)
                        {
                            // Each line needs at least 18 fields, indices 0 to 17. Any extra
                            // fields are ignored.
                            string[] details = detailLines[i].Split(';');

                            // Line numbers come from the position in detailLines, starting at 0,
                            // not from the line text.
                            detailCommand.Parameters["@LINE_NUMBER"].Value = i;
                            detailCommand.Parameters["@PROMO_ID"].Value = int.Parse(details[0]);
                            detailCommand.Parameters["@PRODUCT_CODE"].Value = details[1];
                            detailCommand.Parameters["@AMOUNT"].Value = Decimal.Parse(Cnv(details[2]));
                            detailCommand.Parameters["@PRICE"].Value = Decimal.Parse(Cnv(details[3]));
                            detailCommand.Parameters["@DISCOUNT_RATE_1"].Value = Decimal.Parse(Cnv(details[4]));
                            detailCommand.Parameters["@DISCOUNT_RATE_2"].Value = Decimal.Parse(Cnv(details[5]));
                            detailCommand.Parameters["@DISCOUNT_RATE_3"].Value = Decimal.Parse(Cnv(details[6]));
                            detailCommand.Parameters["@DISCOUNT_RATE_4"].Value = Decimal.Parse(Cnv(details[7]));
                            detailCommand.Parameters["@DISCOUNT_RATE_5"].Value = Decimal.Parse(Cnv(details[8]));
                            detailCommand.Parameters["@VAT_RATE"].Value = int.Parse(details[9]);
                            detailCommand.Parameters["@DISCOUNT_TOTAL"].Value = Decimal.Parse(Cnv(details[10]));
                            detailCommand.Parameters["@LINE_TOTAL"].Value = Decimal.Parse(Cnv(details[11]));
                            detailCommand.Parameters["@LINE_NET_TOTAL"].Value = Decimal.Parse(Cnv(details[12]));
                            detailCommand.Parameters["@CURRENCY"].Value = int.Parse(details[13]);
                            detailCommand.Parameters["@CURRENCY_RATE"].Value = Decimal.Parse(Cnv(details[14]));
                            detailCommand.Parameters["@TEVKIFAT_TURU"].Value = int.Parse(details[15]);
                            detailCommand.Parameters["@TEVKIFAT_TUTARI"].Value = Decimal.Parse(Cnv(details[16]));
                            detailCommand.Parameters["@OTV_TUTARI"].Value = Decimal.Parse(Cnv(details[17]));

                            detailCommand.ExecuteNonQuery();
                        }
                        #endregion
                    }
                    else
                    {

                        // The same command object becomes a text batch. It updates the RECEIVING
                        // row with this header and line number if that row exists, and inserts it
                        // otherwise. The command stays enlisted in the transaction set above.
                        detailCommand.CommandText =
                        "if exists(SELECT     HEADER_ID  " +
                        "FROM         RECEIVING " +
                        "WHERE     (HEADER_ID = @HEADER_ID) AND (LINE_NUMBER = @LINE_NUMBER)) " +
                        "update RECEIVING SET ID = @ID, DOCUMENT_TYPE = @DOCUMENT_TYPE, CARD_NO = @CARD_NO, DRAFT_TYPE = @DRAFT_TYPE, BANK = @BANK, BRANCH = @BRANCH, DRAW_DATE = @DRAW_DATE, DRAWER = @DRAWER, DRAFT_NO = @DRAFT_NO, ACCOUNT_CODE = @ACCOUNT_CODE, TOTAL = @TOTAL WHERE  (HEADER_ID = @HEADER_ID) AND (LINE_NUMBER = @LINE_NUMBER) " +
                        " else insert into RECEIVING " +
                        "(ID, HEADER_ID, LINE_NUMBER, DOCUMENT_TYPE, CARD_NO, DRAFT_TYPE, BANK, BRANCH, DRAW_DATE, DRAWER, DRAFT_NO, ACCOUNT_CODE, TOTAL) " +
                        "VALUES (@ID, @HEADER_ID, @LINE_NUMBER, @DOCUMENT_TYPE, @CARD_NO, @DRAFT_TYPE, @BANK, @BRANCH, @DRAW_DATE, @DRAWER, @DRAFT_NO, @ACCOUNT_CODE, @TOTAL)";
                        // CommandType must change from StoredProcedure to Text, or the batch would
                        // be sent as a procedure name.
                        detailCommand.CommandType = CommandType.Text;
                        detailCommand.Parameters.Add("@ID", SqlDbType.Int);
                        detailCommand.Parameters.Add("@HEADER_ID", SqlDbType.Int).Value = headerid;
                        detailCommand.Parameters.Add("@LINE_NUMBER", SqlDbType.SmallInt);
                        detailCommand.Parameters.Add("@DOCUMENT_TYPE", SqlDbType.TinyInt);
                        detailCommand.Parameters.Add("@CARD_NO", SqlDbType.NVarChar,25);
                        detailCommand.Parameters.Add("@DRAFT_TYPE", SqlDbType.TinyInt);
                        detailCommand.Parameters.Add("@BANK", SqlDbType.NVarChar,25);
                        detailCommand.Parameters.Add("@BRANCH", SqlDbType.NVarChar,25);
                        detailCommand.Parameters.Add("@DRAW_DATE", SqlDbType.DateTime);
                        detailCommand.Parameters.Add("@DRAWER", SqlDbType.NVarChar, 50);
                        detailCommand.Parameters.Add("@DRAFT_NO", SqlDbType.NVarChar, 25);
                        detailCommand.Parameters.Add("@ACCOUNT_CODE", SqlDbType.NVarChar,25);
                        detailCommand.Parameters.Add("@TOTAL", SqlDbType.Float);
                        for (int i = 0; i < detailLines.Length; i++)
                        {
                            byte odeme = 0;
                            // Each payment line needs 12 fields, indices 0 to 11. Unlike the
                            // detail branch, the line number is read from field 1.
                            string[] items = detailLines[i].Split(';');
                            // The payment label in field 2 maps to a code: Nakit 0, Kredi Kartı 1,
                            // Çek 2, Havale 3, Senet 4. Any other text, including another spelling
                            // or letter case, falls to the default and is stored as 0, the same as
                            // Nakit.
                            switch (items[2])
                            {
                                case "Nakit":
                                    odeme = 0;
                                    break;
                                case "Kredi Kartı":
                                    odeme = 1;
                                    break;
                                case "Çek":
                                    odeme = 2;
                                    break;
                                case "Havale":
                                    odeme = 3;
                                    break;
                                case "Senet":
                                    odeme = 4;
                                    break;
                                default:
                                    odeme = 0;
                                    break;
                            }


                            detailCommand.Parameters["@ID"].Value = int.Parse(items[0]);
                            detailCommand.Parameters["@LINE_NUMBER"].Value = int.Parse(items[1]);
                            detailCommand.Parameters["@DOCUMENT_TYPE"].Value = odeme;
                            detailCommand.Parameters["@CARD_NO"].Value = items[3];
                            detailCommand.Parameters["@DRAFT_TYPE"].Value = byte.Parse(items[4]);
                            detailCommand.Parameters["@BANK"].Value = items[5];
                            detailCommand.Parameters["@BRANCH"].Value = items[6];
                            // DRAW_DATE is parsed for every payment line, so field 7 must hold a
                            // date the server culture can read, even for a kind of payment that
                            // has no draw date.
                            detailCommand.Parameters["@DRAW_DATE"].Value = DateTime.Parse(items[7]);
                            detailCommand.Parameters["@DRAWER"].Value = items[8];
                            detailCommand.Parameters["@DRAFT_NO"].Value = items[9];
                            detailCommand.Parameters["@ACCOUNT_CODE"].Value = items[10];
                            detailCommand.Parameters["@TOTAL"].Value = Decimal.Parse(Cnv(items[11]));
                            detailCommand.ExecuteNonQuery();
                        }

                    }

                    // The commit happens before the sent flag is set. AktarimSonlandir runs on its
                    // own connection after this one is closed, so its update is not part of the
                    // transaction, and the header stays committed whatever that update does.
                    try
                    {
                        tra.Commit();
                        cnn.Close();
                        AktarimSonlandir(headerid);
                    }
                    catch (Exception)
                    {
                        tra.Rollback();
                        if (cnn.State == ConnectionState.Open)
                            cnn.Close();
                        throw;
                    }
                }
                finally
                {
                    if (cnn != null)
                        cnn.Dispose();
                }
            }

            // This point is reached only after a successful commit and flag update, since each
            // failure above propagates as an exception.
            return "";
        }

        /// <summary>
        /// Sets SENT_FLAG to 1 on the header with the given ID, on its own connection and without a
        /// transaction. SaveInvoiceHeader calls it, and it is also exposed as a web method. An ID
        /// that matches no header changes nothing and raises no error.
        /// </summary>
        [WebMethod]
        public void AktarimSonlandir(int headerId)
        {
            string commandText = "UPDATE    INVOICE_HEADER SET SENT_FLAG = 1 WHERE     (ID = @hid) ";
            using (SqlConnection cnn = new SqlConnection(ConStr))
            {
                try
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(commandText, cnn);
                    cmd.Parameters.Add("@hid", SqlDbType.Int).Value = headerId;
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cnn.Close();
                }
            }
        }

        /// <summary>
        /// Saves stock movement lines, each a semicolon-separated string of 23 fields, indices 0 to
        /// 22. For every line, one batch first deletes any row with the same terminal, document
        /// type, serial, number and line number, then inserts the new row, so resending a line
        /// replaces it. All lines share one transaction, so an error on any line leaves none of
        /// them saved.
        /// </summary>
        [WebMethod]
        public void SaveStockMovement(string[] detailLines)
        {

            string deleter = "if exists(select ID from STOCK_MOVEMENT where TERMINAL_ID=@TERMINAL_ID and DOCUMENT_TYPE=@DOCUMENT_TYPE and DOCUMENT_SERIAL=@DOCUMENT_SERIAL and DOCUMENT_NUMBER=@DOCUMENT_NUMBER and LINE_NUMBER =@LINE_NUMBER) DELETE FROM STOCK_MOVEMENT where TERMINAL_ID=@TERMINAL_ID and DOCUMENT_TYPE=@DOCUMENT_TYPE and DOCUMENT_SERIAL=@DOCUMENT_SERIAL and DOCUMENT_NUMBER=@DOCUMENT_NUMBER and LINE_NUMBER=@LINE_NUMBER";
            string inserter = "insert into STOCK_MOVEMENT (CREATE_DATE,UPDATE_DATE,SAVED_FLAG,SENT_FLAG,RETURN_TYPE,TERMINAL_ID,DOCUMENT_TYPE,DOCUMENT_SERIAL,DOCUMENT_NUMBER,LINE_NUMBER,PRODUCT_CODE,AMOUNT,PRICE,VAT_RATE,DISCOUNT_TOTAL,LINE_TOTAL,LINE_NET_TOTAL,LOADING_STORE,STORE_ID,DOCUMENT_DATE,CUSTOMER_CODE,ADRES_NO,ISKONTO1,ISKONTO2,ISKONTO3,ISKONTO4,ISKONTO5) values (@CREATE_DATE,@UPDATE_DATE,@SAVED_FLAG,@SENT_FLAG,@RETURN_TYPE,@TERMINAL_ID,@DOCUMENT_TYPE,@DOCUMENT_SERIAL,@DOCUMENT_NUMBER,@LINE_NUMBER,@PRODUCT_CODE,@AMOUNT,@PRICE,@VAT_RATE,@DISCOUNT_TOTAL,@LINE_TOTAL,@LINE_NET_TOTAL,@LOADING_STORE,@STORE_ID,@DOCUMENT_DATE,@CUSTOMER_CODE,@ADRES_NO,@ISKONTO1,@ISKONTO2,@ISKONTO3,@ISKONTO4,@ISKONTO5)";
            using (SqlConnection cnn = new SqlConnection(ConStr))
            {

                cnn.Open();
                SqlTransaction tra = cnn.BeginTransaction();

                // Joining the two statements with ';' sends both in one round trip per line, and
                // both see the same parameter values.
                SqlCommand cmd = new SqlCommand(deleter + ";" + inserter, cnn);
                cmd.Transaction = tra;
                // CREATE_DATE and UPDATE_DATE are set once before the loop, so all lines of one
                // call carry the same timestamp. Unlike invoice headers, these rows are stored
                // with SENT_FLAG already true.
                cmd.Parameters.Add("@CREATE_DATE", SqlDbType.DateTime).Value = DateTime.Now;
                cmd.Parameters.Add("@UPDATE_DATE", SqlDbType.DateTime).Value = DateTime.Now;
                cmd.Parameters.Add("@SAVED_FLAG", SqlDbType.Bit).Value = false;
                cmd.Parameters.Add("@SENT_FLAG", SqlDbType.Bit).Value = true;
                cmd.Parameters.Add("@RETURN_TYPE", SqlDbType.Int);
                cmd.Parameters.Add("@TERMINAL_ID", SqlDbType.Int);
                cmd.Parameters.Add("@DOCUMENT_TYPE", SqlDbType.Int);
                cmd.Parameters.Add("@ADRES_NO", SqlDbType.Int);
                cmd.Parameters.Add("@DOCUMENT_SERIAL", SqlDbType.VarChar);
                cmd.Parameters.Add("@DOCUMENT_NUMBER", SqlDbType.Int);
                cmd.Parameters.Add("@LINE_NUMBER", SqlDbType.Int);
                cmd.Parameters.Add("@STORE_ID", SqlDbType.NVarChar, 25);
                cmd.Parameters.Add("@LOADING_STORE", SqlDbType.NVarChar, 25);
                cmd.Parameters.Add("@PRODUCT_CODE", SqlDbType.VarChar);
                cmd.Parameters.Add("@AMOUNT", SqlDbType.Float);
                cmd.Parameters.Add("@PRICE", SqlDbType.Float);
                cmd.Parameters.Add("@VAT_RATE", SqlDbType.Int);
                cmd.Parameters.Add("@DISCOUNT_TOTAL", SqlDbType.Float);
                cmd.Parameters.Add("@LINE_TOTAL", SqlDbType.Float);
                cmd.Parameters.Add("@LINE_NET_TOTAL", SqlDbType.Float);
                cmd.Parameters.Add("@DOCUMENT_DATE", SqlDbType.DateTime);
                cmd.Parameters.Add("@CUSTOMER_CODE", SqlDbType.VarChar);

                cmd.Parameters.Add("@ISKONTO1", SqlDbType.Float);
                cmd.Parameters.Add("@ISKONTO2", SqlDbType.Float);
                cmd.Parameters.Add("@ISKONTO3", SqlDbType.Float);
                cmd.Parameters.Add("@ISKONTO4", SqlDbType.Float);
                cmd.Parameters.Add("@ISKONTO5", SqlDbType.Float);
                for (int i = 0; i < detailLines.Length; i++)
                {
                    string[] items = detailLines[i].Split(';');

                    // Convert.ToInt32, ToDecimal and ToDateTime use the server's current culture,
                    // as the Parse calls in SaveInvoiceHeader do. An empty numeric field throws
                    // FormatException and stops the whole call.
                    cmd.Parameters["@RETURN_TYPE"].Value = Convert.ToInt32(items[0]);
                    cmd.Parameters["@TERMINAL_ID"].Value = Convert.ToInt32(items[1]);
                    cmd.Parameters["@DOCUMENT_TYPE"].Value = Convert.ToInt32(items[2]);
                    cmd.Parameters["@DOCUMENT_SERIAL"].Value = items[3];
                    cmd.Parameters["@DOCUMENT_NUMBER"].Value = Convert.ToInt32(items[4]);
                    cmd.Parameters["@LINE_NUMBER"].Value = Convert.ToInt32(items[5]);
                    cmd.Parameters["@STORE_ID"].Value = items[6];
                    cmd.Parameters["@LOADING_STORE"].Value = items[7];
                    cmd.Parameters["@PRODUCT_CODE"].Value = items[8];
                    cmd.Parameters["@AMOUNT"].Value = Convert.ToDecimal(items[9]);
                    cmd.Parameters["@PRICE"].Value = Convert.ToDecimal(items[10]);
                    cmd.Parameters["@VAT_RATE"].Value = Convert.ToInt32(items[11]);
                    cmd.Parameters["@DISCOUNT_TOTAL"].Value = Convert.ToDecimal(items[12]);
                    cmd.Parameters["@LINE_TOTAL"].Value = Convert.ToDecimal(items[13]);
                    cmd.Parameters["@LINE_NET_TOTAL"].Value = Convert.ToDecimal(items[14]);
                    cmd.Parameters["@DOCUMENT_DATE"].Value = Convert.ToDateTime(items[15]);
                    cmd.Parameters["@CUSTOMER_CODE"].Value = items[16];
                    cmd.Parameters["@ADRES_NO"].Value = items[17];

                    cmd.Parameters["@ISKONTO1"].Value = Convert.ToDecimal(items[18]);
                    cmd.Parameters["@ISKONTO2"].Value = Convert.ToDecimal(items[19]);
                    cmd.Parameters["@ISKONTO3"].Value = Convert.ToDecimal(items[20]);
                    cmd.Parameters["@ISKONTO4"].Value = Convert.ToDecimal(items[21]);
                    cmd.Parameters["@ISKONTO5"].Value = Convert.ToDecimal(items[22]);

                    cmd.ExecuteNonQuery();
                }
                // Errors inside the loop leave the using block without reaching this point.
                // Disposing the connection then rolls the open transaction back.
                try
                {
                    tra.Commit();
                }
                catch (Exception)
                {
                    // A failed commit is rolled back explicitly and rethrown, so the caller sees
                    // an exception instead of a silent loss.
                    tra.Rollback();
                    throw;
                }
                finally
                {
                    cnn.Close();
                }
            }
        }

        /// <summary>
        /// Runs the SQL text supplied by the caller and returns each result row as one string, with
        /// every column followed by ';'. For example, a row (5, NULL, 'ab') becomes 5;;ab; because
        /// a NULL gives an empty field. Only the first result set is read, and an empty result
        /// gives an empty array.
        /// </summary>
        [WebMethod]
        public string[] DownloadData(string sql)
        {
            List<string> lines = new List<string>();
            using (SqlConnection cnn = new SqlConnection(ConStr))
            {
                cnn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, cnn))
                {
                    // CommandTimeout is in seconds. int.MaxValue keeps long exports from being cut
                    // off by the default 30-second limit.
                    cmd.CommandTimeout = int.MaxValue;
                    var reader = cmd.ExecuteReader();
                    string satir = string.Empty;
                    if (reader.HasRows)
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader[i] != DBNull.Value)
                                    satir += reader[i].ToString() + ";";
                                else
                                    satir += ";";
                            }
                            lines.Add(satir);
                            satir = string.Empty;
                        }
                    reader.Close();
                }
                cnn.Close();
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Returns the first column of each row of the caller's SQL, as it stands, with no
        /// separators added. GetString does no conversion, so that column must be a non-null string
        /// type; a number or a NULL throws and fails the whole call.
        /// </summary>
        [WebMethod]
        public string[] DownloadDataNoSplit(string sql)
        {
            List<string> lines = new List<string>();
            using (SqlConnection cnn = new SqlConnection(ConStr))
            {
                cnn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, cnn))
                {
                    cmd.CommandTimeout = int.MaxValue;
                    var reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                        while (reader.Read())
                            lines.Add(reader.GetString(0));
                    reader.Close();
                }
                cnn.Close();
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Returns the next document sequence number for series seri, using a query chosen by
        /// programid and tip that selects the current maximum plus one. When no row matches, MAX
        /// yields NULL, which arrives as DBNull, and the method returns 1. Example: a highest
        /// stored sequence of 41 gives 42, and a series never used gives 1.
        /// </summary>
        [WebMethod]
        public int MaxEvrakNo(int tip, string seri, byte programid)
        {
            int no;
            string query = string.Empty;
            // programid picks one of two table sets, and tip picks the document kind within it.
            // For programid 1, tips 0, 2 and 3 run the same query.
            switch (programid)
            {
                case 0: // MikroDBV15
                    switch (tip)
                    {
                        case 0:
                            query = "SELECT     MAX(cha_evrakno_sira) + 1 FROM         CARI_HESAP_HAREKETLERI WHERE     (cha_tip = 0) AND (cha_cinsi = 6) AND (cha_normal_Iade = 0) AND (cha_evrak_tip = 63) AND (cha_evrakno_seri = @seri)";
                            break;
                        case 1:
                            query = "SELECT     MAX(sip_evrakno_sira) + 1 FROM         SIPARISLER  WHERE     (sip_tip = 0) AND (sip_cins = 0) AND (sip_evrakno_seri = @seri)";
                            break;
                        case 2:
                            query = "SELECT     MAX(cha_evrakno_sira) + 1 FROM         CARI_HESAP_HAREKETLERI WHERE     (cha_tip = 1) AND (cha_normal_Iade = 0) AND (cha_evrak_tip = 1) AND (cha_evrakno_seri = @seri)";
                            break;
                        case 3:
                            query = "SELECT     MAX(cha_evrakno_sira) + 1 FROM         CARI_HESAP_HAREKETLERI WHERE     (cha_tip = 1) AND (cha_normal_Iade = 1) AND (cha_evrak_tip = 0) AND (cha_evrakno_seri = @seri)";
                            break;
                        case 4:
                            query = "SELECT     MAX(sth_evrakno_sira) + 1 FROM         STOK_HAREKETLERI  WHERE     (sth_tip = 2) AND (sth_cins = 6) AND (sth_evraktip = 2) AND (sth_evrakno_seri = @seri)";
                            break;
                    }
                    break;
                case 1://V16
                    switch (tip)
                    {
                        case 0:
                            query = "SELECT MAX(char_sira) + 1 FROM PW_001_001_CHAREKET WHERE (char_seri = @seri)";
                            break;
                        case 1:
                            query = "SELECT MAX(sip_sira) + 1 FROM PW_001_001_SIPARIS WHERE  (sip_seri = @seri)";
                            break;
                        case 2:
                            query = "SELECT MAX(char_sira) + 1 FROM PW_001_001_CHAREKET WHERE (char_seri = @seri)";
                            break;
                        case 3:
                            query = "SELECT MAX(char_sira) + 1 FROM PW_001_001_CHAREKET WHERE (char_seri = @seri)";
                            break;
                        case 4:
                            query = "SELECT MAX(shar_sira) + 1 FROM PW_001_001_SHAREKET WHERE (shar_seri = @seri)";
                            break;
                    }
                    break;
                // An unknown programid, or a tip outside 0 to 4, leaves query empty. ExecuteScalar
                // then throws InvalidOperationException because no command text is set.
                default:
                    break;

            }

            object sonuc = null;

            using (var cnn = new SqlConnection(ConStr))
            {
                cnn.Open();
                using (var cmd = new SqlCommand(query, cnn))
                {
                    cmd.CommandTimeout = 9999;
                    // A null series is sent as an empty string, so the query compares against rows
                    // whose series is empty.
                    cmd.Parameters.Add("@seri", SqlDbType.NVarChar).Value = seri ?? string.Empty;
                    sonuc = cmd.ExecuteScalar();
                }
                cnn.Close();
            }
            if (sonuc != DBNull.Value && sonuc != null)
                no = Convert.ToInt32(sonuc);
            else
                no = 1;
            return no;
        }
        /// <summary>
        /// Always returns true, so a client can call it to check that the service answers before
        /// starting a transfer.
        /// </summary>
        [WebMethod]
        public bool Online()
        {
            return true;
        }
    }
}
