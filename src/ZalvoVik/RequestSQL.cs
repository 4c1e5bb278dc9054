/*
 * Reads the entity name, account reference, id and optional Base64 RequestCode from the first
 * RequestHeader of a request document. It reports failure through eCode and error with the same
 * 510 and 511 numbers that Request uses, and it leaves fields filled before a failure set.
 */
#define CODE_ANALYSIS
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZalvoVik
{
    internal class RequestSQL
    {
        /// <summary>
        /// Same numbers as the matching names in Request, so callers can read codes from both
        /// classes alike.
        /// </summary>
        private enum errorCode
        {
            unknown = 500,
            requestheader_parametererror = 510,
            requestheader_exception = 511,
            requestdata_exception = 523
        }
        public string entityName = string.Empty;
        public string entityRef = string.Empty;
        public int id = 0;
        public string code = string.Empty;
        public string data = string.Empty;
        public string error = string.Empty;
        public RequestSQL() { }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public RequestSQL(System.Xml.XmlDocument xDoc, out int eCode)
        {
            eCode = 0;
            XmlNode x = xDoc.SelectSingleNode("//Request//RequestHeader");
            try
            {
                // header
                entityName = x.Attributes["entityname"] == null ? string.Empty : x.Attributes["entityname"].Value;
                entityRef = x.Attributes["entityaccountref"] == null ? string.Empty : x.Attributes["entityaccountref"].Value;
                // id
                string dataValue = x.Attributes["id"] == null ? string.Empty : x.Attributes["id"].Value;
                // entityName and entityRef are already set when this check fails; a missing id is
                // an empty string and so also fails.
                if (!int.TryParse(dataValue, out id))
                {
                    eCode = (int)errorCode.requestheader_parametererror;
                    error = "Cannot convert to integer for id: " + dataValue;
                    return; // stop
                }
                // Code 
                XmlNode xNode = xDoc.SelectSingleNode("//Request//RequestCode");
                if (xNode != null)
                {
                    string theValue = xNode.InnerText;
                    // Invalid Base64 throws here and is reported as 511 by the catch below.
                    byte[] bytes = !string.IsNullOrEmpty(theValue) ? Convert.FromBase64String(theValue) : new byte[0];
                    if (bytes.Count() > 0)
                    {
                        // The decoded bytes are read as UTF-16, just as Request does.
                        code = Encoding.Unicode.GetString(bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // This is the last step, so the method ends here without an explicit return.
                eCode = (int)errorCode.requestheader_exception;
                error = "Unknown RequestHeader Exception occurred: " + ex.Message;
            }

        }
    }
}
