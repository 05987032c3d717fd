using epswebapp.Resources;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace epswebapp.Util
{
    public static class CustomJSon
    {
        /// <summary>
        /// Builds the file activity chart from the counts of fam_rpt_get_chart_pr, flattened row by
        /// row. Each row has four integer columns: event id (1 copy, 2 delete, 3 rename), then the
        /// count of that event on local, removable and network drives. The chart has one series per
        /// event and one value per drive location; an eventId or locationId other than 0 keeps only
        /// that event or location. For example
        /// {"Categories":["Local Drive"],"Series":[{"Name":"Copy","Data":[4]}]}.
        /// </summary>
        public static string getFamChartJSon(List<int> famChart, int eventId, int locationId)
        {
            string[] locationNames = { Common.LocalDrive, Common.RemovableDrive, Common.NetworkDrive };
            string[] eventNames = { Common.Copy, Common.Delete, Common.Rename };

            List<string> categories = new List<string>();
            for (int location = 1; location <= 3; location++)
            {
                if (locationId == 0 || locationId == location)
                    categories.Add(locationNames[location - 1]);
            }

            List<object> series = new List<object>();
            for (int row = 0; row + 3 < famChart.Count; row += 4)
            {
                int rowEventId = famChart[row];
                if (rowEventId < 1 || rowEventId > 3 || (eventId != 0 && eventId != rowEventId))
                    continue;

                List<int> data = new List<int>();
                for (int location = 1; location <= 3; location++)
                {
                    if (locationId == 0 || locationId == location)
                        data.Add(famChart[row + location]);
                }
                series.Add(new { Name = eventNames[rowEventId - 1], Data = data });
            }

            return JsonConvert.SerializeObject(new { Categories = categories, Series = series });
        }
    }
}
