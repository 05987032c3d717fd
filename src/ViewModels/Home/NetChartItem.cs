using System;

namespace epswebapp.ViewModels.Home
{
    /// <summary>
    /// One day of the network health chart; InfectedDate is the day of IncidentDate as "yyyy-MM-dd".
    /// </summary>
    public class NetChartItem
    {
        public DateTime IncidentDate { get; set; }
        public string InfectedDate { get { return IncidentDate.ToString("yyyy-MM-dd"); } }
        public string AttackName { get; set; }
        public int AttackTypeId { get; set; }
        public int ChartTypeId { get; set; }
        public int MachinesInfected { get; set; }
        public int InfectionPercentage { get; set; }
    }
}
