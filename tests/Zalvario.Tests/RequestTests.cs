/*
 * Checks how Request and RequestSQL turn a Request XML document into fields: header attributes,
 * the base64 RequestCode decoded as UTF-16 text, and RequestData rows of typed Column values
 * normalised to invariant-culture strings. Each constructor reports failure through its out error
 * code and error text instead of throwing. The theory maps bad input to 510 for the header, 511
 * for the code and 521 or 522 for columns.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;
using ZalvoVik;

namespace Zalvario.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Base64 of UTF-16 (Encoding.Unicode) bytes, the encoding the parsers are expected to
        /// decode with; any other encoding would not give back the plain SQL text.
        /// </summary>
        static readonly string code = Convert.ToBase64String(Encoding.Unicode.GetBytes("SELECT * FROM customers"));

        /// <summary>
        /// Wraps a header attribute string and a body in the Request/RequestHeader shape that both
        /// parsers read.
        /// </summary>
        static XmlDocument Xml(string header, string body)
        {
            XmlDocument x = new XmlDocument();
            x.LoadXml("<Request><RequestHeader " + header + " />" + body + "</Request>");
            return x;
        }

        /// <summary>
        /// Every header attribute the Request parser reads; uniquerow='false' is expected to land
        /// in singleDataRow as false.
        /// </summary>
        const string fullHeader = "name='Customers' id='12' productid='3' description='All customers' triggerinterval='monthly' "
            + "uniquerow='false' triggerintervalmonthday='15' triggerpoint='start' entityname='customers' entityaccountref='ACC-1'";

        [Fact]
        public void ParsesHeaderCodeAndTypedRows()
        {
            // Values are chosen to show normalisation: 042 becomes 42, type names are lower-cased
            // (Integer to integer), 1.50 becomes 1.5 and the datetime gains seconds in sortable
            // form. Columns without primarykey or required get false for both flags.
            string rows = "<RequestDatas>"
                + "<RequestData><Column name='id' type='Integer' primarykey='true'>042</Column><Column name='name' type='string' required='true'>Alpha</Column>"
                + "<Column name='active' type='boolean'>true</Column></RequestData>"
                + "<RequestData><Column name='level' type='short'>-7</Column><Column name='balance' type='float'>1.50</Column>"
                + "<Column name='since' type='datetime'>2024-03-05 14:30</Column></RequestData>"
                + "</RequestDatas>";
            int eCode;
            Request r = new Request(Xml(fullHeader, "<RequestCode>" + code + "</RequestCode>" + rows), out eCode);

            // A clean parse yields code 0 and an empty, not null, error text.
            Assert.Equal(0, eCode);
            Assert.Equal(string.Empty, r.error);
            // Compared as object arrays, so the ints 12, 3 and 15 and the bool false must match in
            // type too, and the decoded code must equal the plain SQL.
            Assert.Equal(new object[] { "Customers", 12, 3, "All customers", "monthly", false, 15, "start", "customers", "ACC-1", "SELECT * FROM customers" },
                new object[] { r.name, r.ID, r.productID, r.description, r.triggerInterval, r.singleDataRow, r.triggerIntervalMonthDay, r.triggerPoint, r.entityName, r.entityRef, r.code });
            Assert.Equal(2, r.dataRows.Count);
            Assert.Equal(new[] { "id integer 42 True False", "name string Alpha False True", "active boolean True False False" },
                r.dataRows[0].column.ConvertAll(c => c.name + " " + c.type + " " + c.value + " " + c.primaryKey + " " + c.required));
            Assert.Equal(new[] { "level short -7", "balance float 1.5", "since datetime 2024-03-05T14:30:00" },
                r.dataRows[1].column.ConvertAll(c => c.name + " " + c.type + " " + c.value));
        }

        [Fact]
        public void ReadsFloatsAndDatesInTheAppCultureWhateverTheThreadCulture()
        {
            CultureInfo threadCulture = Thread.CurrentThread.CurrentCulture;
            // fr-FR uses a comma decimal separator and day-first dates, so culture-sensitive
            // parsing would reject 1.50 and read 03/05 as 3 May; the expected 1.5 and 5 March show
            // the invariant culture is used.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                int eCode;
                Request r = new Request(Xml("id='1' productid='3' uniquerow='true' triggerintervalmonthday='1'", "<RequestDatas><RequestData>"
                    + "<Column name='balance' type='float'>1.50</Column><Column name='since' type='datetime'>03/05/2024 14:30</Column></RequestData></RequestDatas>"), out eCode);
                Assert.Equal(0, eCode);
                Assert.Equal(new[] { "1.5", "2024-03-05T14:30:00" }, r.dataRows[0].column.ConvertAll(c => c.value));
            }
            finally
            {
                // Restored in finally so a failing assertion does not leave fr-FR on the thread
                // for other tests.
                Thread.CurrentThread.CurrentCulture = threadCulture;
            }
        }

        [Fact]
        public void ParsesSqlRequest()
        {
            int eCode;
            // RequestSQL reads only id, entity name, account ref and code, and succeeds without
            // the productid, uniquerow and monthday attributes that Request requires.
            RequestSQL r = new RequestSQL(Xml("id='9' entityname='customers' entityaccountref='ACC-1'", "<RequestCode>" + code + "</RequestCode>"), out eCode);
            Assert.Equal(0, eCode);
            Assert.Equal(new object[] { 9, "customers", "ACC-1", "SELECT * FROM customers" }, new object[] { r.id, r.entityName, r.entityRef, r.code });
        }

        /// <summary>
        /// A non-numeric id and a missing uniquerow fail the header with 510; text that is not
        /// base64 fails the code with 511; a non-integer value in an integer column fails with 521;
        /// an unknown type or a missing type attribute fails with 522. The last two rows apply the
        /// header and code checks to RequestSQL.
        /// </summary>
        [Theory]
        [InlineData(false, "id='x' productid='3' uniquerow='true' triggerintervalmonthday='1'", "", 510)]
        [InlineData(false, "id='1' productid='3' triggerintervalmonthday='1'", "", 510)]
        [InlineData(false, "id='1' productid='3' uniquerow='true' triggerintervalmonthday='1'", "<RequestCode>not base64!</RequestCode>", 511)]
        [InlineData(false, "id='1' productid='3' uniquerow='true' triggerintervalmonthday='1'", "<RequestDatas><RequestData><Column name='id' type='integer'>1.5</Column></RequestData></RequestDatas>", 521)]
        [InlineData(false, "id='1' productid='3' uniquerow='true' triggerintervalmonthday='1'", "<RequestDatas><RequestData><Column name='id' type='money'>1</Column></RequestData></RequestDatas>", 522)]
        [InlineData(false, "id='1' productid='3' uniquerow='true' triggerintervalmonthday='1'", "<RequestDatas><RequestData><Column name='id'>1</Column></RequestData></RequestDatas>", 522)]
        [InlineData(true, "id='x'", "", 510)]
        [InlineData(true, "id='1'", "<RequestCode>not base64!</RequestCode>", 511)]
        public void ErrorsStopWithTheirCodeAndText(bool sqlRequest, string header, string body, int expected)
        {
            int eCode;
            // Only the error code and a non-empty message are checked, so the message wording
            // itself is not pinned down.
            string error = sqlRequest ? new RequestSQL(Xml(header, body), out eCode).error : new Request(Xml(header, body), out eCode).error;
            Assert.Equal(expected, eCode);
            Assert.NotEqual(string.Empty, error);
        }
    }
}
