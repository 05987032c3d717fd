/*
 * Collects DLP report totals and per-user and per-application summaries, and turns
 * keyValuePairList into a JSON array string for a chart.
 */
using epswebapp.Resources;
using System.Collections.Generic;
using System.Web;

namespace epswebapp.ViewModels.Reports
{
    public class DlpOnAccessChart
    {
        /// <summary>
        /// Rebuilt from scratch by each getDlpChartJson call, so it holds only the last result.
        /// </summary>
        private string returnString="";

        public List<KeyValuePair<string, int>> keyValuePairList { get; set; }

        public List<ReportChartSummary> dlpUserWiseSummary { get; set; }

        public int FileCopied { get; set; }
        public int ConfidentialData { get; set; }
        public int UserDefinedDictionary { get; set; }
        public int PrintScreenCount { get; set; }
        public int PrintActivityCount { get; set; }
        public List<ReportChartSummary> dlpApplicationSummary { get; set; }

        public string getDlpChartJson()
        {
            // A null list gives an empty JSON array instead of an error.
            if (keyValuePairList == null)
            {
                return "[]";
            }
            // Exactly the first six pairs are written; a list with fewer throws
            // ArgumentOutOfRangeException, and any extra pairs are dropped. For example, a first
            // pair ("Files", 4) becomes {"Key":"Files","Value":4}, and every object except the
            // sixth gets a trailing comma.
            returnString = "[";
            returnString += "{\"Key\":\"" + keyValuePairList[0].Key + "\",\"Value\":" + keyValuePairList[0].Value + "},";
            returnString += "{\"Key\":\"" + keyValuePairList[1].Key + "\",\"Value\":" + keyValuePairList[1].Value + "},";
            returnString += "{\"Key\":\"" + keyValuePairList[2].Key + "\",\"Value\":" + keyValuePairList[2].Value + "},";
            returnString += "{\"Key\":\"" + keyValuePairList[3].Key + "\",\"Value\":" + keyValuePairList[3].Value + "},";
            returnString += "{\"Key\":\"" + keyValuePairList[4].Key + "\",\"Value\":" + keyValuePairList[4].Value + "},";
            returnString += "{\"Key\":\"" + keyValuePairList[5].Key + "\",\"Value\":" + keyValuePairList[5].Value + "}";
            returnString += "]";
            return returnString;
        }

      

    }
}
