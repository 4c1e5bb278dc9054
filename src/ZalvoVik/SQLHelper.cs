/*
 * Builds SELECT, INSERT, DELETE and UPDATE statements by joining caller-supplied table names,
 * column lists, value lists and WHERE text, then runs each statement through a new SqlConnection
 * made from the stored connection string. The two read methods fill a DataSet through
 * SqlDataAdapter.Fill and rename its first table after the queried table. The three write methods
 * run SqlCommand.ExecuteNonQuery and return the number of affected rows. Every method turns any
 * failure into an ApplicationException whose Source is set to the method name, and closes the
 * connection in a finally block. The connection string is the only shared state, and each call
 * reads it when the call starts.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ZalvoVik
{
    #region SQL Helper
    /// <summary>
    /// General SQL routines for data manipulation.
    /// </summary>
    internal class SQLHelper
    {
        internal string SqlConnectionString
        {
            get
            {
                return p_sqlconnstring;
            }
            set
            {
                p_sqlconnstring = value;
            }
        }
        /// <summary>
        /// Each method reads this value when it creates its connection, so a change made through
        /// the property affects only later calls.
        /// </summary>
        private string p_sqlconnstring = string.Empty;

        internal SQLHelper(string sqlConnString)
        {
            p_sqlconnstring = sqlConnString;
        }

        /// <summary>
        /// whereClause is passed without the WHERE keyword; for example, "Id, Name", "Id = 5" and
        /// "Items" give "SELECT Id, Name FROM Items WHERE Id = 5".
        /// </summary>
        internal DataSet RetrieveDataByID(string dataColumns, string whereClause, string tableName)
        {
            DataSet dset = new DataSet("RetrievedData");
            string sselectsql = string.Empty;
            sselectsql = "SELECT " + dataColumns + " FROM " + tableName;
            sselectsql += " WHERE " + whereClause;
            SqlConnection theSQLConn = new SqlConnection(p_sqlconnstring);
            SqlDataAdapter theSQLAdapter = new SqlDataAdapter(sselectsql, theSQLConn);
            try
            {
                // Fill opens the closed connection itself and closes it again, so this method
                // never calls Open.
                theSQLAdapter.Fill(dset);
                // Renaming the first result table lets callers find it under the table name
                // instead of the adapter's default name.
                dset.Tables[0].TableName = tableName;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type and stack trace are not
                // attached to the new exception.
                ApplicationException appex = new ApplicationException(ex.Message);
                appex.Source = "RetrieveDataByID";
                throw appex;
            }
            finally
            {
                theSQLConn.Close();
            }
            return dset;
        }

        /// <summary>
        /// Same as RetrieveDataByID but with no WHERE clause, so every row of the table is loaded
        /// into memory.
        /// </summary>
        internal DataSet RetrieveData(string dataColumns, string tableName)
        {
            DataSet dset = new DataSet("RetrievedData");
            string sselectsql = string.Empty;
            sselectsql = "SELECT " + dataColumns + " FROM " + tableName;
            SqlConnection theSQLConn = new SqlConnection(p_sqlconnstring);
            SqlDataAdapter theSQLAdapter = new SqlDataAdapter(sselectsql, theSQLConn);
            try
            {
                theSQLAdapter.Fill(dset);
                dset.Tables[0].TableName = tableName;
            }
            catch (Exception ex)
            {
                ApplicationException appex = new ApplicationException(ex.Message);
                appex.Source = "RetrieveData";
                throw appex;
            }
            finally
            {
                theSQLConn.Close();
            }
            return dset;
        }

        /// <summary>
        /// The text is inserted as given, so both lists must match in count and order, and string
        /// values must carry their own quotes; for example, "Name, Qty" and "'Bolt', 3" on Parts
        /// give "INSERT INTO Parts (Name, Qty) VALUES ('Bolt', 3)".
        /// </summary>
        internal int InsertRow(string tableName, string attributes, string attributeValues)
        {
            int iret = 0;
            string sinsertsql = string.Empty;
            SqlConnection theSQLConn = new SqlConnection(p_sqlconnstring);
            sinsertsql = "INSERT INTO " + tableName +
                       " (" + attributes + ") " +
                       "VALUES (" + attributeValues + ")";

            SqlCommand theSQLCommand = new SqlCommand(sinsertsql, theSQLConn);
            theSQLCommand.CommandType = CommandType.Text;
            try
            {
                // Unlike the adapter, a command needs the connection opened explicitly before it
                // runs.
                theSQLConn.Open();
                iret = theSQLCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ApplicationException appex = new ApplicationException(ex.Message);
                appex.Source = "InsertRow";
                throw appex;
            }
            finally
            {
                theSQLConn.Close();
            }
            return iret;
        }

        /// <summary>
        /// Returns the count of deleted rows, which is 0 when nothing matches whereClause.
        /// </summary>
        internal int DeleteRow(string tableName, string whereClause)
        {
            int iret = 0;
            string sdeletesql = string.Empty;
            SqlConnection theSQLConn = new SqlConnection(p_sqlconnstring);
            sdeletesql = "DELETE FROM " + tableName +
                       " WHERE " + whereClause;
            SqlCommand theSQLCommand = new SqlCommand(sdeletesql, theSQLConn);
            theSQLCommand.CommandType = CommandType.Text;
            try
            {
                theSQLConn.Open();
                iret = theSQLCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ApplicationException appex = new ApplicationException(ex.Message);
                appex.Source = "DeleteRow";
                throw appex;
            }
            finally
            {
                theSQLConn.Close();
            }
            return iret;
        }
        
        internal int UpdateRow(string tableName, string setValues, string whereClause)
        {
            int iret = 0;
            string supdatesql = string.Empty;
            SqlConnection theSQLConn = new SqlConnection(p_sqlconnstring);
            // Every argument is a string, so the culture does not change the text; for example,
            // "Parts", "Qty = 4" and "Id = 7" give "UPDATE Parts SET Qty = 4 WHERE Id = 7".
            supdatesql = string.Format(ZalvoVikSettings.appCulture, "UPDATE {0} SET {1} WHERE {2}",
                         tableName, setValues, whereClause);
            SqlCommand theSQLCommand = new SqlCommand(supdatesql, theSQLConn);
            theSQLCommand.CommandType = CommandType.Text;
            try
            {
                theSQLConn.Open();
                iret = theSQLCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ApplicationException appex = new ApplicationException(ex.Message);
                appex.Source = "UpdateRow";
                throw appex;
            }
            finally
            {
                theSQLConn.Close();
            }
            return iret;
        }
    }
    #endregion
}
