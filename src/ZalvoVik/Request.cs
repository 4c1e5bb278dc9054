/*
 * Parses an XML request document into header fields and a list of typed data rows, and reports
 * failure through the out code and the error string instead of throwing. The constructor first
 * reads the first RequestHeader, which must hold numeric id, productid and triggerintervalmonthday
 * and a boolean uniquerow. It also decodes an optional Base64 RequestCode element into text. It
 * then turns each RequestData element into a RequestData of RequestColumn entries, storing
 * numbers, booleans and dates as text formatted with the application culture. The first failure
 * sets eCode and error and returns, so fields filled before it stay set and callers must check
 * eCode before using the object.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZalvoVik
{
    internal class Request
    {
        /// <summary>
        /// Numbers cast into eCode: the 51x values are for header failures and the 52x values for
        /// data-row failures.
        /// </summary>
        private enum errorCode
        {
            unknown = 500,
            requestheader_parametererror = 510,
            requestheader_exception = 511,
            requestdata_missingdata = 520,
            requestdata_parametererror = 521,
            requestdata_unknownparameter_type = 522,
            requestdata_exception = 523
        }
        public string name = string.Empty;
        public int ID = 0;
        public int productID = 0;
        public string description = string.Empty;
        public string triggerInterval = string.Empty;
        public int triggerIntervalMonthDay = 0;
        public string triggerPoint = string.Empty;
        public string entityName = string.Empty;
        public string entityRef = string.Empty;
        public string code = string.Empty;
        public bool returnRequest = false;
        /// <summary>
        /// Starts true but is overwritten by the parsing constructor; a failed parse of uniquerow
        /// leaves it false.
        /// </summary>
        public bool singleDataRow = true;
        /// <summary>
        /// Filled in document order, one entry per RequestData element; rows added before a failure
        /// remain in the list.
        /// </summary>
        public List<RequestData> dataRows = new List<RequestData>();
        /// <summary>
        /// Stays empty on success; otherwise it holds the message matching the non-zero eCode.
        /// </summary>
        public string error = string.Empty;
        public Request() { }

        /// <summary>
        /// SuppressMessage only takes effect when CODE_ANALYSIS is defined, which the #define at
        /// the top of the file does; the general catch blocks below turn any exception into an
        /// error code.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Request(System.Xml.XmlDocument xDoc, out int eCode)
        {
            eCode = 0;
            // Finds the first RequestHeader anywhere below a Request element; if none exists, x is
            // null and the first attribute access inside the try throws, which is reported as 511.
            XmlNode x = xDoc.SelectSingleNode("//Request//RequestHeader");
            try
            {
                // header
                name = x.Attributes["name"] == null ? string.Empty : x.Attributes["name"].Value;
                // id
                string dataValue = x.Attributes["id"] == null ? string.Empty : x.Attributes["id"].Value;
                // A missing id attribute becomes an empty string, which fails to parse, so id is
                // mandatory; for example id="12a" gives 510 with "Cannot convert to integer for
                // id: 12a".
                if (!int.TryParse(dataValue, out ID))
                {
                    eCode = (int)errorCode.requestheader_parametererror;
                    error = "Cannot convert to integer for id: " + dataValue;
                    return; // stop
                }
                dataValue = x.Attributes["productid"] == null ? string.Empty : x.Attributes["productid"].Value;
                if (!int.TryParse(dataValue, out productID))
                {
                    eCode = (int)errorCode.requestheader_parametererror;
                    error = "Cannot convert to integer for productid: " + dataValue;
                    return; // stop
                }
                description = x.Attributes["description"] == null ? string.Empty : x.Attributes["description"].Value;
                triggerInterval = x.Attributes["triggerinterval"] == null ? string.Empty : x.Attributes["triggerinterval"].Value;
                dataValue = x.Attributes["uniquerow"] == null ? string.Empty : x.Attributes["uniquerow"].Value;
                // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or a
                // missing uniquerow attribute stops with 510.
                if (!bool.TryParse(dataValue, out singleDataRow))
                {
                    eCode = (int)errorCode.requestheader_parametererror;
                    error = "Cannot convert to boolean for uniquerow: " + dataValue;
                    return; // stop
                }
                dataValue = x.Attributes["triggerintervalmonthday"] == null ? string.Empty : x.Attributes["triggerintervalmonthday"].Value;
                // Mandatory like id, and no range is checked, so 0 or 40 are accepted as they are.
                if (!int.TryParse(dataValue, out triggerIntervalMonthDay))
                {
                    eCode = (int)errorCode.requestheader_parametererror;
                    error = "Cannot convert to integer for triggerintervalmonthday: " + dataValue;
                    return; // stop
                }
                triggerPoint = x.Attributes["triggerpoint"] == null ? string.Empty : x.Attributes["triggerpoint"].Value;
                entityName = x.Attributes["entityname"] == null ? string.Empty : x.Attributes["entityname"].Value;
                entityRef = x.Attributes["entityaccountref"] == null ? string.Empty : x.Attributes["entityaccountref"].Value;
                // Code 
                XmlNode xNode = xDoc.SelectSingleNode("//Request//RequestCode");
                if (xNode != null)
                {
                    string theValue = xNode.InnerText;
                    // Text that is not valid Base64 makes FromBase64String throw, and the catch
                    // below reports it as 511; empty text leaves code empty.
                    byte[] bytes = !string.IsNullOrEmpty(theValue) ? Convert.FromBase64String(theValue) : new byte[0];
                    if (bytes.Count() > 0)
                    {
                        // Encoding.Unicode is UTF-16 little-endian, so the Base64 must encode
                        // UTF-16 bytes: "QQA=" decodes to bytes 41 00, which gives "A".
                        code = Encoding.Unicode.GetString(bytes);
                    }
                }

            }
            catch (Exception ex)
            {
                eCode = (int)errorCode.requestheader_exception;
                error = "Unknown RequestHeader Exception occurred: " + ex.Message;
                return; // stop
            }

            // Takes every RequestData element in document order; when there are none, dataRows
            // stays empty and eCode stays 0.
            XmlNodeList requestDatasNodes = xDoc.SelectNodes("//Request//RequestDatas//RequestData");
            try
            {
                // RequestData
                foreach (XmlNode rqDataNode in requestDatasNodes)
                {
                    XmlNodeList colNodes = rqDataNode.ChildNodes;
                    // Every child node counts as a column, so a non-element child such as text has
                    // no Attributes; reading it throws and the catch reports 523.
                    if (!(colNodes.Count > 0))
                    {
                        eCode = (int)errorCode.requestdata_missingdata;
                        error = "RequestData not found.";
                        return; // stop
                    }
                    // Columns
                    RequestData rqData = new RequestData();
                    foreach (XmlNode colNode in colNodes)
                    {
                        bool bPrimaryKey = false;
                        bool bRequired = false;
                        XmlNode xOptionalNode = colNode.Attributes.GetNamedItem("primarykey");
                        // Optional flags: a missing attribute or a value such as "yes" leaves the
                        // flag false without any error.
                        if (xOptionalNode != null) bool.TryParse(xOptionalNode.Value, out bPrimaryKey);
                        xOptionalNode = colNode.Attributes.GetNamedItem("required");
                        if (xOptionalNode != null) bool.TryParse(xOptionalNode.Value, out bRequired);
                        // Type
                        if (colNode.Attributes["type"] != null)
                        {
                            // Lower-casing lets "Integer" or "STRING" match the cases below.
                            string colType = colNode.Attributes["type"].Value.ToLower(ZalvoVikSettings.appCulture);
                            switch (colType)
                            {
                                case "string":
                                    // The text is kept as it is; in every case a missing name
                                    // attribute throws and ends in the 523 catch.
                                    RequestColumn reqCol = new RequestColumn() { name = colNode.Attributes["name"].Value, type = "string", value = colNode.InnerText, primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqCol);
                                    break;
                                case "integer":
                                    int iTemp = 0;
                                    if (!int.TryParse(colNode.InnerText, out iTemp))
                                    {
                                        eCode = (int)errorCode.requestdata_parametererror;
                                        error = "Cannot convert to integer for " + colNode.Attributes["name"].Value + ": " + colNode.InnerText;
                                        return; // stop
                                    }
                                    // The value is stored back in canonical form, so "007" is
                                    // stored as "7".
                                    RequestColumn reqColInt = new RequestColumn() { name = colNode.Attributes["name"].Value, type = "integer", value = iTemp.ToString(ZalvoVikSettings.appCulture), primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqColInt);
                                    break;
                                case "boolean":
                                    bool booltmp = false;
                                    if (!bool.TryParse(colNode.InnerText, out booltmp))
                                    {
                                        eCode = (int)errorCode.requestdata_parametererror;
                                        error = "Cannot convert to boolean for " + colNode.Attributes["name"].Value + ": " + colNode.InnerText;
                                        return; // stop
                                    }
                                    RequestColumn reqColBoolean = new RequestColumn() { name = colNode.Attributes["name"].Value, value = booltmp.ToString(ZalvoVikSettings.appCulture), type = "boolean", primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqColBoolean);
                                    break;
                                case "short":
                                    short shortTemp = 0;
                                    // Values outside -32768 to 32767, such as "40000", fail here
                                    // and stop with 521.
                                    if (!short.TryParse(colNode.InnerText, out shortTemp))
                                    {
                                        eCode = (int)errorCode.requestdata_parametererror;
                                        error = "Cannot convert to short for " + colNode.Attributes["name"].Value + ": " + colNode.InnerText;
                                        return; // stop
                                    }
                                    RequestColumn reqColShort = new RequestColumn() { name = colNode.Attributes["name"].Value, value = shortTemp.ToString(ZalvoVikSettings.appCulture), type = "short", primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqColShort);
                                    break;
                                case "float":
                                    float floatTmp = 0;
                                    // Parsing follows appCulture and allows group separators, so
                                    // under a culture with "," grouping and "." decimals,
                                    // "1,234.5" becomes 1234.5 and is stored as "1234.5".
                                    if (!float.TryParse(colNode.InnerText, NumberStyles.Float | NumberStyles.AllowThousands, ZalvoVikSettings.appCulture, out floatTmp))
                                    {
                                        eCode = (int)errorCode.requestdata_parametererror;
                                        error = "Cannot convert to float for " + colNode.Attributes["name"].Value + ": " + colNode.InnerText;
                                        return; // stop
                                    }
                                    RequestColumn reqColFloat = new RequestColumn() { name = colNode.Attributes["name"].Value, value = floatTmp.ToString(ZalvoVikSettings.appCulture), type = "float", primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqColFloat);
                                    break;
                                case "datetime":
                                    // The starting value is overwritten by TryParse whether or not
                                    // it succeeds.
                                    DateTime dateTemp = new DateTime(1900, 1, 1, 0, 0, 0);
                                    if (!DateTime.TryParse(colNode.InnerText, ZalvoVikSettings.appCulture, DateTimeStyles.None, out dateTemp))
                                    {
                                        eCode = (int)errorCode.requestdata_parametererror;
                                        error = "Cannot convert to datetime for " + colNode.Attributes["name"].Value + ": " + colNode.InnerText;
                                        return; // stop
                                    }
                                    // The "s" pattern writes yyyy-MM-ddTHH:mm:ss, so fractional
                                    // seconds and any offset are dropped from the stored text.
                                    RequestColumn reqColdate = new RequestColumn() { name = colNode.Attributes["name"].Value, value = dateTemp.ToString("s", ZalvoVikSettings.appCulture), type = "datetime", primaryKey = bPrimaryKey, required = bRequired };
                                    rqData.column.Add(reqColdate);
                                    break;
                                // An unrecognised type stops the whole parse rather than skipping
                                // the column.
                                default:
                                    eCode = (int)errorCode.requestdata_unknownparameter_type;
                                    error = "Unknown Type: " + colNode.Attributes["type"].Value;
                                    return; // stop
                            } // switch
                        }
                        else
                        {
                            // A column without a type attribute is reported with the same code as
                            // an unknown type.
                            eCode = (int)errorCode.requestdata_unknownparameter_type;
                            error = "Null Type found.";
                            return; // stop
                        }
                    } // RequestData.Columns
                    // A row is added only after all of its columns have parsed, so a failing row
                    // is never partly stored.
                    dataRows.Add(rqData);
                } // RequestData

            }
            catch (Exception ex)
            {
                // Rows already added stay in dataRows; only eCode and error mark the failure.
                eCode = (int)errorCode.requestdata_exception;
                error = "Unknown RequestData Exception occurred: " + ex.Message;
                return; // stop
            }
        }
    }
    /// <summary>
    /// One data row, with columns in the order of the child elements.
    /// </summary>
    internal class RequestData
    {
        public List<RequestColumn> column = new List<RequestColumn>();
    }
    /// <summary>
    /// One typed value held as text; type is one of the six lower-case names that Request assigns.
    /// </summary>
    internal class RequestColumn
    {
        public string name = string.Empty;
        public string type = string.Empty;
        public string value = string.Empty;
        public bool primaryKey;
        public bool required;
    }
    /// <summary>
    /// Holds the name and the two flags that RequestColumn also carries.
    /// </summary>
    internal class RequestBase
    {
        public string name = string.Empty;
        public bool primaryKey;
        public bool required;
    }
}
