/*
 * Holds DLP on-demand chart data and renders its two key-count lists as JSON array text. Each
 * getter walks its list in order and writes one Key/Value object per pair, with a comma after
 * every object but the last. It builds the text in its own private field and then returns it. The
 * two summary lists are kept for callers and are never read by these methods.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections.Generic;

namespace epswebapp.ViewModels.Reports
{
    public class DlpOnDemandChart
    {
        public List<KeyValuePair<String, int>> keyValuePairListForConfData { get; set; }
        public List<KeyValuePair<String, int>> keyValuePairListForUserDefinedDict { get; set; }

        public List<ReportChartSummary> dlpConfDataSummary { get; set; }

        public List<ReportChartSummary> dlpUserDefinedDictSummary { get; set; }

        /// <summary>
        /// Each JSON builder starts its field anew on every call and appends to it.
        /// </summary>
        private String confidentialDataJSON;
        private String UserDefineDictionaryJSON;


        /// <summary>
        /// The list must be set, since a null list throws NullReferenceException at the Count
        /// check. An empty list returns "[]" before the field is reset, so the field keeps any
        /// earlier result.
        /// </summary>
        public String getDlpConfDataJson()
        {
            if (keyValuePairListForConfData.Count <= 0)
            {
                return "[]";
            }

            confidentialDataJSON = "[";

            for (int x = 0; x < keyValuePairListForConfData.Count; x++)
            {
                // The last index gets no trailing comma, so the pairs ("A",3) and ("B",5) give
                // [{"Key":"A","Value":3},{"Key":"B","Value":5}].
                if (x == keyValuePairListForConfData.Count - 1)
                {
                    // Quotes in keys become HTML entities, so O'Neil is emitted as O&#39;Neil and
                    // cannot end the JSON string early.
                    confidentialDataJSON += "{\"Key\":\"" + keyValuePairListForConfData[x].Key.Replace("'", "&#39;").Replace("\"", "&#34;") + "\",\"Value\":" + keyValuePairListForConfData[x].Value + "}";
                }
                else
                {
                    confidentialDataJSON += "{\"Key\":\"" + keyValuePairListForConfData[x].Key.Replace("'", "&#39;").Replace("\"", "&#34;") + "\",\"Value\":" + keyValuePairListForConfData[x].Value + "},";
                }
            }
            confidentialDataJSON += "]";
            return confidentialDataJSON;
        }

        /// <summary>
        /// Same steps as getDlpConfDataJson, applied to the user-defined dictionary list and its
        /// own field.
        /// </summary>
        public String getDlpUserDefinedDictJson()
        {
            if (keyValuePairListForUserDefinedDict.Count <= 0)
            {
                return "[]";
            }

            UserDefineDictionaryJSON = "[";

            for (int x = 0; x < keyValuePairListForUserDefinedDict.Count; x++)
            {
                if (x == keyValuePairListForUserDefinedDict.Count - 1)
                {
                    UserDefineDictionaryJSON += "{\"Key\":\"" + keyValuePairListForUserDefinedDict[x].Key.Replace("'", "&#39;").Replace("\"", "&#34;") + "\",\"Value\":" + keyValuePairListForUserDefinedDict[x].Value + "}";
                }
                else
                {
                    UserDefineDictionaryJSON += "{\"Key\":\"" + keyValuePairListForUserDefinedDict[x].Key.Replace("'", "&#39;").Replace("\"", "&#34;") + "\",\"Value\":" + keyValuePairListForUserDefinedDict[x].Value + "},";
                }
            }
            UserDefineDictionaryJSON += "]";
            return UserDefineDictionaryJSON;
        }
    }
}
