/*
 * Builds message-list tables from a folder's messages and runs IMAP SEARCH commands.
 * GetMessageListByUID takes the folder's full message list, either from the web cache or parsed
 * from the folder named in the session, and filters it down to the requested sequence numbers. The
 * matching rows are copied into a fresh table whose columns come from CreateMessageListDataTable.
 * GetSearchResult sends a search through an Imap4Client and gathers the numbers it matched.
 */
using System;
using System.Data;
using Hunny.Mail;
using Hunny.Base;
using Priveren.Web.Resources;
using IMailAPI_NET;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Summary description for NimSearch.
    /// </summary>
    public class NimSearch
    {
        /// <summary>
        /// SeqNo is the primary key, so a number can appear in only one row; Flags is the only
        /// column left writable after a row is added.
        /// </summary>
        private static DataTable CreateMessageListDataTable()
        {
            DataTable tmp = new DataTable("MsgList");

            DataColumn dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.UInt32");
            dc.ColumnName = "SeqNo";
            dc.Caption = "Sequence Number";
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = dc;
            tmp.PrimaryKey = PrimaryKeyColumns;

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Flags";
            dc.Caption = "&nbsp;";
            dc.ReadOnly = false;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Attachments";
            dc.Caption = "&nbsp;";
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "To";
            dc.Caption = ResourceText.GetString("MsgListTo");
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "From";
            dc.Caption = "From";
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Subject";
            dc.Caption = "Subject";
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.DateTime");
            dc.ColumnName = "Date";
            dc.Caption = ResourceText.GetString("MsgListReceived");
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.Int32");
            dc.ColumnName = "Size";
            dc.Caption = ResourceText.GetString("MsgListSize");
            dc.ReadOnly = true;
            tmp.Columns.Add(dc);

            return tmp;
        }

        /// <summary>
        /// Null or empty UIDs yield a data set holding one empty table with the full column set, so
        /// callers can bind it without checks.
        /// </summary>
        public DataSet GetMessageListByUID(System.Collections.ArrayList aUIDs, UserData udUser, string mailbox, string sAttachment)
        {
            DataSet tmpDataSet = new DataSet();
            DataTable dtbl = CreateMessageListDataTable();

            if (aUIDs == null || aUIDs.Count < 1)
            {
                tmpDataSet.Tables.Add(dtbl);
                return tmpDataSet;
            }

            int nSize = aUIDs.Count;
            // Only the first 100 numbers are used; the rest are dropped without notice.
            int Max = 100;
            if (nSize > Max)
            {
                nSize = Max;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("SeqNo In ");
            sb.Append("(");
            System.Text.StringBuilder sb1 = new System.Text.StringBuilder("");
            int i;
            for (i = 0; i < nSize; i++)
            {
                // Each number is quoted with single quotes doubled. For [5, 9] with sAttachment
                // "TRUE" the filter becomes "SeqNo In ('5','9') and Attachments <> ' '".
                sb1.AppendFormat("'{0}'", Convert.ToString(aUIDs[i]).Replace("'", "''"));
                if (i < nSize - 1)
                    sb1.Append(",");
            }
            sb.Append(sb1.ToString());
            sb.Append(")");
            if (sAttachment != null && string.Compare(sAttachment, "true", true) == 0)
            {
                sb.Append(" and Attachments <> ' '");
            }

            DataSet allDataSet;
            
            // The mailbox argument only forms this cache key; on a cache miss the folder comes
            // from Session["folder"].
            String key = udUser.Name + "/" + mailbox;

            if (System.Web.HttpContext.Current.Cache[key] == null)
            {
                // The session's mail source is reused if present, or created and stored there for
                // later requests.
                IMailSource source = (IMailSource)System.Web.HttpContext.Current.Session["mailSource"];
                if (source == null)
                {
                    source = MailSourceHelper.GetMailSource(udUser);
                    System.Web.HttpContext.Current.Session["mailSource"] = source;
                }
                IMailFolder folder = source.GetFolder(System.Web.HttpContext.Current.Session["folder"].ToString());
                allDataSet = folder.ParseXMLToDS();
            }
            else
            {
                allDataSet = (DataSet) System.Web.HttpContext.Current.Cache[key];
            }

            DataTable dt = allDataSet.Tables[0];
            // The rows are copied into the table from CreateMessageListDataTable, so the result
            // has its captions and read-only settings rather than those of the cached set.
            DataRow[] rows = dt.Select(sb.ToString());
            for (int idx = 0; idx < rows.Length; idx++)
            {
                DataRow mdr;
                mdr = dtbl.NewRow();
                mdr["SeqNo"] = rows[idx]["SeqNo"];
                mdr["Size"] = rows[idx]["Size"];
                mdr["Subject"] = rows[idx]["Subject"];
                mdr["Date"] = rows[idx]["Date"];
                mdr["To"] = rows[idx]["To"];
                mdr["From"] = rows[idx]["From"];
                mdr["Flags"] = rows[idx]["Flags"];
                mdr["Attachments"] = rows[idx]["Attachments"];
                dtbl.Rows.Add(mdr);
            }

            tmpDataSet.Tables.Add(dtbl);
            return tmpDataSet;
        }

        /// <summary>
        /// A null or empty charset becomes "US-ASCII" and null criteria become an empty string
        /// before the command is sent.
        /// </summary>
        protected int[] GetSearchResult(Imap4Client client, string charset, string criteria)
        {
            if (charset == null || charset.Length == 0)
            {
                charset = "US-ASCII";
            }

            if (criteria == null || criteria.Length == 0)
            {
                criteria = "";
            }

            int[] result = new int[0];
            try
            {
                // Exceptions from Search are swallowed; the outcome is judged only by
                // CommandStatus below.
                client.Search(charset, new ByteString(criteria));
            }
            catch
            {
            }
            // Any status other than OK returns an empty array.
            if (client.CommandStatus == Imap4StatusCode.OK)
            {
                int len = client.NumResponses;
                for (int i = 0; i < len; i++)
                {
                    Response response = client.ResponseAt(i);
                    // Each search response replaces the array, so if several arrive only the last
                    // one's matches are returned.
                    if (response is SearchResponse)
                    {
                        SearchResponse sr = (SearchResponse) response;
                        int numMatches = sr.NumMatches;
                        result = new int[numMatches];
                        for (int j = 0; j < numMatches; j++)
                        {
                            result[j] = sr.Match(j);
                        }
                    }
                }
            }
            return result;
        }
    }
}
