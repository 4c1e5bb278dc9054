/*
 * Builds a Request from the loaded XmlDocument, and the Request reports failure through an out
 * code rather than an exception. Any nonzero code prints request.error and returns exit status 1
 * before anything else is printed. The printing step and the database step both walk
 * request.dataRows, and the insert step takes each row's column names and values in the same
 * order.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using ZalvoVik;

namespace RequestExample
{
    /// <summary>
    /// Parses a request file and prints its header and rows; given a SQL Server connection string too,
    /// inserts the rows into the request's entity table and prints that table.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(args[0]);
            int eCode;
            Request request = new Request(xDoc, out eCode);
            if (eCode != 0)
            {
                Console.WriteLine("Error {0}: {1}", eCode, request.error);
                return 1;
            }
            Console.WriteLine("Request {0} '{1}', product {2}: {3}", request.ID, request.name, request.productID, request.description);
            Console.WriteLine("Entity {0}, account {1}; trigger {2} on day {3} at {4}; unique row {5}", request.entityName, request.entityRef,
                              request.triggerInterval, request.triggerIntervalMonthDay, request.triggerPoint, request.singleDataRow);
            Console.WriteLine("Code: {0}", request.code);
            foreach (RequestData row in request.dataRows)
                Console.WriteLine(string.Join(", ", row.column.Select(c => c.name + " (" + c.type + (c.primaryKey ? ", primary key" : "")
                                                                    + (c.required ? ", required" : "") + ") = " + c.value)));
            if (args.Length > 1)
            {
                SQLHelper sql = new SQLHelper(args[1]);
                foreach (RequestData row in request.dataRows)
                    Console.WriteLine("Inserted {0} row(s)", sql.InsertRow(request.entityName, string.Join(", ", row.column.Select(c => c.name)),
                                                                         string.Join(", ", row.column.Select(c => "'" + c.value.Replace("'", "''") + "'"))));
                // Only the first table of the DataSet that RetrieveData returns is printed.
                DataTable table = sql.RetrieveData("*", request.entityName).Tables[0];
                Console.WriteLine("{0}:", table.TableName);
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join(", ", row.ItemArray));
            }
            return 0;
        }
    }
}
